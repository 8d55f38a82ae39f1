/*
 * Reads an unlock command node: the action from the lock_action attribute, plus the password.
 * Parse returns false on a null node or if either attribute is missing.
 */
using System.Xml;

namespace ZSmartCardToZXP7.Managed
{
   class EncodeCmd_Unlock
   {
      public int UnlockAction;
      public string Password;

      public bool Parse(XmlNode xmlNode)
      {
         bool IsCommandOK = true;
         if (xmlNode != null)
         {
            if (!ZXP7EpcGen2Encode.GetInt32Attribute(xmlNode, "lock_action", out UnlockAction)) { IsCommandOK = false; }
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
