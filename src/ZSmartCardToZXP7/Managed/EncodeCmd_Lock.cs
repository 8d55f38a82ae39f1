/*
 * Reads a lock command node: always the password, then either a block perma-lock range or a lock
 * action, chosen by the block attribute. Parse returns false on a null node or on any required
 * attribute that cannot be read.
 */
using System;
using System.Xml;

namespace ZSmartCardToZXP7.Managed
{
   class EncodeCmd_Lock
   {
      public int LockAction;
      public bool IsBlockPermaLock;
      public uint StartBlock;
      public int BlockCount;

      public string Password;

      public bool Parse(XmlNode xmlNode)
      {
         bool IsCommandOK = true;
         if (xmlNode != null)
         {
            if (!ZXP7EpcGen2Encode.GetStringAttribute(xmlNode, "password", out Password)) { IsCommandOK = false; }

            IsBlockPermaLock = false;
            String blockValue;
            // Only a case-insensitive "yes" turns on block mode; a missing block attribute or any
            // other value takes the lock-action path.
            if (ZXP7EpcGen2Encode.GetStringAttribute(xmlNode, "block", out blockValue))
            {
               if (blockValue.Equals("yes", StringComparison.InvariantCultureIgnoreCase)) { IsBlockPermaLock = true; }
            }
            if (IsBlockPermaLock)
            {
               // Block mode requires both the startbock and blockcount attributes, and LockAction
               // is not read.
               if (!ZXP7EpcGen2Encode.GetUInt32Attribute(xmlNode, "startbock", out StartBlock)) { IsCommandOK = false; }
               if (!ZXP7EpcGen2Encode.GetInt32Attribute(xmlNode, "blockcount", out BlockCount)) { IsCommandOK = false; }
            }
            else
            {
               if (!ZXP7EpcGen2Encode.GetInt32Attribute(xmlNode, "lock_action", out LockAction)) { IsCommandOK = false; }
            }
         }
         else
         {
            IsCommandOK = false;
         }

         return IsCommandOK;
      }
   }
}
