/*
 * Reads a write command node: the target memory bank from the numeric segment attribute, an
 * offset, and the data string. Parse returns false on a null node or any missing attribute.
 */
using System.Xml;

namespace ZSmartCardToZXP7.Managed
{
   class EncodeCmd_Write
   {
      public ZXP7EpcGen2Encode.WriteMemoryBanks Segment;
      public string Data;
      public int Offset;

      public bool Parse(XmlNode xmlNode)
      {
         bool IsCommandOK = true;
         if (xmlNode != null)
         {
            int segment;
            if (!ZXP7EpcGen2Encode.GetInt32Attribute(xmlNode, "segment", out segment)) { IsCommandOK = false; }
            // The integer is cast to the enum without a check, so a value with no named member is
            // still accepted.
            Segment = (ZXP7EpcGen2Encode.WriteMemoryBanks)segment;

            if (!ZXP7EpcGen2Encode.GetInt32Attribute(xmlNode, "offset", out Offset)) { IsCommandOK = false; }
            if (!ZXP7EpcGen2Encode.GetStringAttribute(xmlNode, "data", out Data)) { IsCommandOK = false; }
         }
         else
         {
            IsCommandOK = false;
         }

         return IsCommandOK;
      }
   }
}
