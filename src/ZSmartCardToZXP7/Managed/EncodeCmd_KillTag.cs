/*
 * Reads the password attribute of a kill-tag command node; Parse returns false if the node is null
 * or the attribute cannot be read.
 */
using System.Xml;

namespace ZSmartCardToZXP7.Managed
{
   class EncodeCmd_KillTag
   {
      public string Password;

      public bool Parse(XmlNode xmlNode)
      {
         bool IsCommandOK = true;
         if (xmlNode != null)
         {
            if (!ZXP7EpcGen2Encode.GetStringAttribute(xmlNode, "password", out Password)) { IsCommandOK = false; }
         }
         else
         {
            IsCommandOK = false;
         }

         return IsCommandOK;
      }
   }
}
