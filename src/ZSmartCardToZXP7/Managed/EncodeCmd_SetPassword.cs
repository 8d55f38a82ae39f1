/*
 * Reads a set-password command node holding a numeric type and a password; Parse returns false on
 * a null node or if either attribute is missing.
 */
using System;
using System.Xml;

namespace ZSmartCardToZXP7.Managed
{
   class EncodeCmd_SetPassword
   {
      public int Type;
      public string Password;

      private const int FIELD_RFID_KILL = 1;

      public bool Parse(XmlNode xmlNode)
      {
         bool IsCommandOK = true;
         if (xmlNode != null)
         {
            if (!ZXP7EpcGen2Encode.GetInt32Attribute(xmlNode, "type", out Type)) { IsCommandOK = false; }
            if (!ZXP7EpcGen2Encode.GetStringAttribute(xmlNode, "password", out Password)) { IsCommandOK = false; }
         }
         else
         {
            IsCommandOK = false;
         }

         return IsCommandOK;
      }

      /// <summary>
      /// This is true only when the type is 1; any other type counts as a non-kill password.
      /// </summary>
      public bool IsKillPassword
      {
         get { return (Type == FIELD_RFID_KILL); }
      }
   }
}
