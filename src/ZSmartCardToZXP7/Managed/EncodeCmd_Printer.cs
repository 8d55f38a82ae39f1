/*
 * Reads printer connection settings from a command node: the port type, a non-empty port address,
 * and whether the reader connects per card.
 */
using System.Xml;

namespace ZSmartCardToZXP7.Managed
{
   class EncodeCmd_Printer
   {
      public string PortAddress;
      public int PortType;
      public bool ConnectPerCard;

      public bool Parse(XmlNode xmlNode)
      {
         bool IsCommandOK = true;
         if (!ZXP7EpcGen2Encode.GetInt32Attribute(xmlNode, "port_type", out PortType)) { IsCommandOK = false; }
         if (!ZXP7EpcGen2Encode.GetStringAttribute(xmlNode, "port_address", out PortAddress)) { IsCommandOK = false; }
         if (PortAddress.Length == 0) { IsCommandOK = false; }

         int enableOpenClose;
         if (!ZXP7EpcGen2Encode.GetInt32Attribute(xmlNode, "uhfEncodeMode_ReaderConnectPerCard", out enableOpenClose)) { IsCommandOK = false; }
         else
         {
            // Any non-zero value means connect per card (0 gives false, 2 gives true); if the
            // attribute is missing, the field keeps its prior value.
            ConnectPerCard = (enableOpenClose != 0);
         }
         return IsCommandOK;
      }
   }
}
