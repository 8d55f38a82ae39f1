using System;
using System.Collections.Generic;
using System.Linq;

namespace QuaneRo
{
    /// <summary>
    /// Adds tags to messages, ordered by integer position. Position 80 holds the caller name and
    /// 100 the message. Tags below 80 come first, 81 to 99 go between caller and message, and above
    /// 100 come after. Wrappers may nest, and the innermost must wrap an OEventLogM.
    /// </summary>
    public class TaggedEventLog : SeagullLogInterface
    {
        private readonly SeagullLogInterface _baseEventLog;
        private object _tagListLock = new object();
        private SortedList<int, string> _tags = new SortedList<int, string>();

        public TaggedEventLog(SeagullLogInterface baseEventLog, string tag, int tagPosition)
        {
            _baseEventLog = baseEventLog;

            lock (_tagListLock)
            {
                _tags.Add(tagPosition, tag);
            }
        }

        public TaggedEventLog(SeagullLogInterface baseEventLog)
        {
            _baseEventLog = baseEventLog;
        }

        // Used by sub-classes to find base class
        public SeagullLogInterface GetBaseLog()
        {
            return _baseEventLog;
        }

        // Routed through sub-class for filtering
        public void LogError(string message, string callerName)
        {
            LogEventWithCallerName(message, OEventLogMaskBit.Errors, callerName);
        }

        public void LogWarn(string message, string callerName)
        {
            LogEventWithCallerName(message, OEventLogMaskBit.Warnings, callerName);
        }

        public void LogInfo(string message, string callerName)
        {
            LogEventWithCallerName(message, OEventLogMaskBit.DetailInfo, callerName);
        }

      public void LogInfoDbg(string message, string callerName)
      {
      }

      public void LogInfo(string message, OEventLogMaskBit category, string callerName)
      {
          LogEventWithCallerName(message, category, callerName);
      }

      public void LogInfoDbg(string message, OEventLogMaskBit category, string callerName)
      {
      }

      public bool IsLogEnabled(OEventLogMaskBit category)
        {
            return _baseEventLog.IsLogEnabled(category);
        }

        public bool IsBaseLog()
        {
            return false;
        }

        /// <summary>
        /// Add tags to log entry outside of constructor
        /// </summary>
        /// <param name="tag"></param>
        /// <param name="position"></param>
        public void AddTag(string tag, int position)
        {
            try
            {
                lock (_tagListLock)
                {
                    // If a position is already used, the call is ignored and the existing tag is
                    // kept.
                    _tags.Add(position, tag);
                }
            }
            catch (ArgumentNullException)
            {
                return;
            }
            catch (ArgumentException)
            {
                return;
            }
        }

        /// <summary>
        /// Remove tag from log at position
        /// </summary>
        /// <param name="position"></param>
        public void RemoveTag(int position)
        {
            try
            {
                lock (_tagListLock)
                {
                    // Removing a position that is not there does nothing.
                    _tags.Remove(position);
                }
            }
            catch (ArgumentNullException)
            {
                return;
            }
        }

        /// <summary>
        /// Private routine to fold up caller name
        /// </summary>
        /// <param name="message"></param>
        /// <param name="category"></param>
        /// <param name="callerName"></param>
        private void LogEventWithCallerName(string message, OEventLogMaskBit category, string callerName)
        {
            if (_baseEventLog.IsLogEnabled(category))
            {
                SortedList<int, string> callerTag = new SortedList<int, string>();
                // The caller name always sits at position 80.
                callerTag.Add(80, callerName);

                LogEvent(message, category, callerTag);
            }

            return;
        }


        /// <summary>
        /// Private implementation of actual log call. This is called by base and sub-classes once call is enabled for category.
        /// </summary>
        /// <param name="message"></param>
        /// <param name="category"></param>
        /// <param name="list"></param>
        private void LogEvent(string message, OEventLogMaskBit category, SortedList<int, string> list)
        {
            // Preserve original tag list
            SortedList<int, string> fullTags = new SortedList<int, string>(list);

            // Use lock out of paranoia

            lock (_tagListLock)
            {
                // Add private tags 
                foreach (KeyValuePair<int, string> pair in _tags)
                {
                    // Positions must be unique across all nested layers and must not be 80 or 100.
                    // A clash throws ArgumentException back to the caller that logged.
                    fullTags.Add(pair.Key, _tags[pair.Key]);
                }
            }

            // When we are at the base event log
            if (_baseEventLog.IsBaseLog())
            {
                // Add the message to always be last (position 100)
                fullTags.Add(100, message);

                // Concatinate the tags in proper order using a delimiter we see fit
                string flattenedMessage = "";
                for (int i = 0; i < fullTags.Count; i++)
                {
                    flattenedMessage += fullTags.ElementAt(i).Value;
                    if (i != fullTags.Count - 1)
                    {
                        // The separator depends on the next key. For example, tags {10:"Job",
                        // 80:"Main", 100:"Done", 120:"x"} give "Job: Main: Done - x".
                        if (fullTags.ElementAt(i + 1).Key <= 100)
                        {
                            flattenedMessage += ": ";
                        }
                        else
                        {
                            flattenedMessage += " - ";
                        }
                    }
                }

                // Now log the 'clean' message to the 'clean' base class where category is used to determine if this type of event is enabled
                OEventLogM baseLog = (OEventLogM)_baseEventLog;
                // IsBaseLog is true only for OEventLogM here, so the cast holds. The mask was
                // already checked at the outermost layer, and LogRawEvent does not check it again.
                baseLog.LogRawEvent(flattenedMessage, category);
            }
            else 
            {
                // We happen to be a nested event so just pipe the current parameters to the next layer of nested event until we get to the base
                TaggedEventLog nextTaggedLog = (TaggedEventLog)_baseEventLog;
                // Passes the merged tags inward; each layer adds its own tags until the base log
                // is reached.
                nextTaggedLog.LogEvent(message, category, fullTags);
            }
        }
    }
}
