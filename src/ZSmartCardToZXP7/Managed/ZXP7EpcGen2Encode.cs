/*
 * Runs an encoding job described in XML: the constructor loads the text into an XmlDocument, and
 * ParseAndExecuteXML finds the first zsdk_job element and hands each child, in document order, to
 * ParseNextElement. That method matches the element name case-insensitively, lets an EncodeCmd_
 * class parse its attributes, then calls the matching _zebraSDK operation; the first failure stops
 * the job. The _zebraSDK object is created anew on each run, connected only by a printer element,
 * and disconnected at the end if it is connected. The static helpers read one attribute each and
 * return false when it is missing or unparsable.
 */
using System;
using System.Xml;
using QuaneRo;

namespace ZSmartCardToZXP7.Managed
{
    class ZXP7EpcGen2Encode
    {
        private TaggedEventLog _encodeLog;
        private XmlDocument _xmlSDKEncodingDoc;
        /// <summary>
        /// Null until ParseAndExecuteXML runs, which replaces it with a new instance on each call.
        /// </summary>
        private ZebraSDK _zebraSDK;

        public ZXP7EpcGen2Encode(TaggedEventLog eventLog, string xmlText)
        {
            _encodeLog = eventLog;
            // CreateSDKJobXmlDocument writes to _encodeLog, so the log must be assigned before
            // this call. Null, empty or malformed text leaves the document null, and then no step
            // runs and the job fails.
            _xmlSDKEncodingDoc = CreateSDKJobXmlDocument(xmlText);
            _zebraSDK = null;
        }

        private XmlDocument CreateSDKJobXmlDocument(string xmlText)
        {
            const string FUNCTION_NAME = "CreateSDKJobXmlDocument";

            _encodeLog.LogInfo("Enter", FUNCTION_NAME);

            if (xmlText == null || xmlText.Length == 0)
            {
                return null;
            }

            XmlDocument jobXmlDoc = new XmlDocument();
            // With no resolver, LoadXml does not fetch external DTDs or entities named in the job
            // text.
            jobXmlDoc.XmlResolver = null;
            try
            {
                jobXmlDoc.LoadXml(xmlText);
            }
            catch (XmlException ex)
            {
                // Only XmlException is caught here; the log gets the full exception text and the
                // constructor stores null.
                _encodeLog.LogError("Load XML caused Exception: " + ex.ToString(), FUNCTION_NAME);
                jobXmlDoc = null;
            }

            return jobXmlDoc;
        }

        public bool ParseAndExecuteXML()
        {
            const string FUNCTION_NAME = "ParseAndExecuteXML";
            _encodeLog.LogInfo("Enter", FUNCTION_NAME);

            bool parsedAndExecutedOk = false;
            // A fresh object is made on every call, even when the document failed to load, so no
            // connection state carries over from an earlier run.
            _zebraSDK = new ZebraSDK(_encodeLog);

            if (_xmlSDKEncodingDoc != null)
            {
                // Step next is to parse and execute the commands
                XmlNode jobNode = _xmlSDKEncodingDoc.DocumentElement.SelectSingleNode("//zsdk_job");

                // The path begins with //, so it searches the whole document rather than only
                // below the root, and takes the first zsdk_job found, which may be the root
                // itself; without one the method returns false.
                if (jobNode != null)
                {
                    // Starting at true means a zsdk_job with no children counts as success with
                    // nothing done. Every child node is passed on, so an XML comment inside the
                    // job reaches the unknown-element branch and fails the job, while whitespace
                    // is dropped by LoadXml by default.
                    parsedAndExecutedOk = true;
                    foreach (XmlNode nextElem in jobNode.ChildNodes)
                    {
                        parsedAndExecutedOk = ParseNextElement(nextElem);
                        if (!parsedAndExecutedOk)
                        {
                            break;
                        }
                    }
                }

                _encodeLog.LogInfo("All elements parsed", FUNCTION_NAME);

                // Runs after success and failure alike, so a connection opened by a printer
                // element is closed even when a later step stopped the loop.
                if (_zebraSDK.IsConnectedToEncoder)
                {
                    _zebraSDK.Disconnect();
                }
            }

            return parsedAndExecutedOk;
        }

        private bool ParseNextElement(XmlNode nextElement)
        {
            const string FUNCTION_NAME = "ParseNextElement";

            bool parsedAndExecutedSuccessfully = false;
            // Name includes any prefix, so a namespaced element such as x:write matches no branch.
            string tagName = nextElement.Name;

            try
            {
                if (tagName.Equals("printer", StringComparison.InvariantCultureIgnoreCase))
                {
                    _encodeLog.LogInfo("Parsing: " + tagName, FUNCTION_NAME);
                    EncodeCmd_Printer printer = new EncodeCmd_Printer();
                    parsedAndExecutedSuccessfully = printer.Parse(nextElement);
                    if (parsedAndExecutedSuccessfully)
                    {
                        // Printer is the only element that calls ConnectToEncoder; port type,
                        // address and the per-card setting come from its parsed attributes.
                        parsedAndExecutedSuccessfully = _zebraSDK.ConnectToEncoder(printer.PortType, printer.PortAddress,
                                                                                   printer.ConnectPerCard);
                    }
                    else
                    {
                        _encodeLog.LogError("error processing printer attributes ", FUNCTION_NAME);
                    }
                }
                else if (tagName.Equals("lock", StringComparison.InvariantCultureIgnoreCase))
                {
                    _encodeLog.LogInfo("Parsing: " + tagName, FUNCTION_NAME);
                    EncodeCmd_Lock lockTag = new EncodeCmd_Lock();
                    parsedAndExecutedSuccessfully = lockTag.Parse(nextElement);
                    if (parsedAndExecutedSuccessfully)
                    {
                        // A block permalock uses start block and block count and does not pass
                        // LockAction; otherwise LockTag applies LockAction with the password.
                        if (lockTag.IsBlockPermaLock)
                        {
                            parsedAndExecutedSuccessfully = _zebraSDK.PermalockUserBlock(lockTag.Password, lockTag.StartBlock, lockTag.BlockCount);
                        }
                        else
                        {
                            parsedAndExecutedSuccessfully = _zebraSDK.LockTag(lockTag.Password, lockTag.LockAction);
                        }
                    }
                    else
                    {
                        _encodeLog.LogError("lock: error processing printer attributes ", FUNCTION_NAME);
                    }
                }
                else if (tagName.Equals("unlock", StringComparison.InvariantCultureIgnoreCase))
                {
                    _encodeLog.LogInfo("Parsing: " + tagName, FUNCTION_NAME);
                    EncodeCmd_Unlock unlockTag = new EncodeCmd_Unlock();
                    parsedAndExecutedSuccessfully = unlockTag.Parse(nextElement);
                    if (parsedAndExecutedSuccessfully)
                    {
                        parsedAndExecutedSuccessfully = _zebraSDK.UnlockTag(unlockTag.Password, unlockTag.UnlockAction);
                    }
                    else
                    {
                        _encodeLog.LogError("unlock: error processing printer attributes ", FUNCTION_NAME);
                    }
                }
                else if (tagName.Equals("write", StringComparison.InvariantCultureIgnoreCase))
                {
                    _encodeLog.LogInfo("Parsing: " + tagName, FUNCTION_NAME);
                    EncodeCmd_Write writeMemory = new EncodeCmd_Write();
                    parsedAndExecutedSuccessfully = writeMemory.Parse(nextElement);
                    if (parsedAndExecutedSuccessfully)
                    {
                        // EPC and user banks have their own SDK calls, and the EPC one takes no
                        // offset; any other bank, such as WMB_TID, goes to WriteMemory with its
                        // enum value as the bank number, here 2.
                        switch (writeMemory.Segment)
                        {
                            case WriteMemoryBanks.WMB_EPC:
                                _encodeLog.LogInfo("Parsing: write WMB_EPC", FUNCTION_NAME);
                                parsedAndExecutedSuccessfully = _zebraSDK.WriteEPC(writeMemory.Data);
                                break;

                            case WriteMemoryBanks.WMB_User:
                                _encodeLog.LogInfo("Parsing: write WMB_User", FUNCTION_NAME);
                                parsedAndExecutedSuccessfully = _zebraSDK.WriteUserMemory(writeMemory.Offset, writeMemory.Data);
                                break;
                            default:
                                _encodeLog.LogInfo("Parsing: write memory for: " + writeMemory.Segment.ToString(), FUNCTION_NAME);
                                parsedAndExecutedSuccessfully = _zebraSDK.WriteMemory((int)writeMemory.Segment, writeMemory.Offset, writeMemory.Data);
                                break;
                        }
                    }
                }
                else if (tagName.Equals("setpassword", StringComparison.InvariantCultureIgnoreCase))
                {
                    EncodeCmd_SetPassword setPassword = new EncodeCmd_SetPassword();
                    parsedAndExecutedSuccessfully = setPassword.Parse(nextElement);
                    if (parsedAndExecutedSuccessfully)
                    {
                        if (setPassword.IsKillPassword)
                        {
                            _encodeLog.LogInfo("Parsing: " + tagName + " KillPassword", FUNCTION_NAME);
                            // Only this placeholder is logged, so the password text stays out of
                            // the log.
                            _encodeLog.LogInfoDbg("Password is: <hidden>", FUNCTION_NAME);
                            parsedAndExecutedSuccessfully = _zebraSDK.SetKillPassword(setPassword.Password);
                        }
                        else
                        {
                            _encodeLog.LogInfo("Parsing: " + tagName + " generic", FUNCTION_NAME);
                            _encodeLog.LogInfoDbg("Password is: <hidden>", FUNCTION_NAME);
                            parsedAndExecutedSuccessfully = _zebraSDK.SetAccessPassword(setPassword.Password);
                        }
                    }
                }
                else if (tagName.Equals("killtag", StringComparison.InvariantCultureIgnoreCase))
                {
                    _encodeLog.LogInfo("Parsing: " + tagName, FUNCTION_NAME);
                    EncodeCmd_KillTag killTag = new EncodeCmd_KillTag();
                    parsedAndExecutedSuccessfully = killTag.Parse(nextElement);
                    if (parsedAndExecutedSuccessfully)
                    {
                        parsedAndExecutedSuccessfully = _zebraSDK.KillTag(killTag.Password);
                    }
                }
                else
                {
                    _encodeLog.LogError("Unknown XML element: " + tagName, FUNCTION_NAME);
                    parsedAndExecutedSuccessfully = false;
                }
            }
            catch (System.SystemException ex)
            {
                // Only SystemException-derived errors become a logged failure; anything else
                // propagates out of ParseAndExecuteXML.
                _encodeLog.LogError("Exception occured:" + ex.ToString(), FUNCTION_NAME);
                parsedAndExecutedSuccessfully = false;
            }

            if (!parsedAndExecutedSuccessfully)
            {
                _encodeLog.LogError("Returning failure", FUNCTION_NAME);
            }

            return parsedAndExecutedSuccessfully;
        }

        //Helper methods
        public static bool GetInt32Attribute(XmlNode xmlNode, string attributeName, out Int32 attributeValue)
        {
            // A missing attribute, or text Int32.TryParse rejects, gives false with value 0: "42"
            // gives 42, " -7 " gives -7, and "0x10" or "3.5" give false.
            bool retVal = true;
            attributeValue = 0;

            // Attributes is null for nodes that are not elements, so xmlNode must be an element or
            // this line throws.
            XmlAttribute attribute = xmlNode.Attributes[attributeName];
            if (attribute == null)
            {
                retVal = false;
            }
            else
            {
                if (!Int32.TryParse(attribute.Value, out attributeValue))
                {
                    retVal = false;
                }
            }

            return retVal;
        }

        public static bool GetUInt32Attribute(XmlNode xmlNode, string attributeName, out uint attributeValue)
        {
            bool retVal = true;
            attributeValue = 0;

            XmlAttribute attribute = xmlNode.Attributes[attributeName];
            if (attribute == null)
            {
                retVal = false;
            }
            else
            {
                string attrStr = attribute.Value;
                // Negative text such as "-1", or a value above 4294967295, fails the parse, so the
                // result is false with 0.
                if (attrStr == null)
                {
                    retVal = false;
                }
                else if (!uint.TryParse(attribute.Value, out attributeValue))
                {
                    retVal = false;
                }
            }

            return retVal;
        }

        public static bool GetStringAttribute(XmlNode xmlNode, string attributeName, out string attributeValue)
        {
            bool retVal = true;
            // A missing attribute gives false and an empty string, and a present but empty
            // attribute gives true and an empty string, so only the return value tells them apart.
            attributeValue = "";

            XmlAttribute attribute = xmlNode.Attributes[attributeName];
            if (attribute == null)
            {
                retVal = false;
            }
            else
            {
                attributeValue = attribute.Value;
            }

            return retVal;
        }

        /// <summary>
        /// The explicit -1 and the implicit 1, 2 and 3 after WMB_RESERVED = 0 are the bank numbers
        /// cast and passed to WriteMemory in the write step's default case.
        /// </summary>
        public enum WriteMemoryBanks
        {
            WMB_Invalid = -1,
            WMB_RESERVED = 0,
            WMB_EPC,
            WMB_TID,
            WMB_User
        }
    }
}
