/*
 * Parses the command line into a pipe name and a control-channel flag. Errors are logged through
 * Program.ZSDKEventLogM and set HasCommandLineError when /n has no value or no non-empty pipe name
 * is given. Parsing runs in the constructor, so callers check HasCommandLineError before using
 * GetPipeName. Unknown tokens are ignored, and a repeated /n keeps the last name.
 */
using System;

namespace ZSmartCardToZXP7.Managed
{
    class CommandArguments
    {
        private String _pipeName = "";
        
        public bool IsUsingControlChannel = false;
                
        public bool HasCommandLineError = false;

        public CommandArguments(string[] args)
        {
            Parse(args);
        }

        private void Parse(string[] args)
        {
            string callerName = "Parse";
            // This resets the field to null so that the check after the loop catches a missing /n,
            // even though the field starts out empty.
            _pipeName = null;
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i].Equals("/n", StringComparison.Ordinal))
                {
                    // The pre-increment consumes the value token, so the loop then skips it; for
                    // example, {"/n","p1","/c"} gives pipe p1 with the control channel on.
                    if (++i < args.Length)
                    {
                        _pipeName = args[i];
                    }
                    else
                    {
                        Program.ZSDKEventLogM.LogError("CommandArguments: MissingFieldException value after /n for pipe name", callerName);
                        HasCommandLineError = true;
                    }
                }
                else if (args[i].Equals("/c", StringComparison.Ordinal))
                {
                    // Control channel is used for active monitoring
                    IsUsingControlChannel = true;
                }
            }

            if (!HasCommandLineError)
            {
                if (String.IsNullOrEmpty(_pipeName))
                {
                    Program.ZSDKEventLogM.LogError("CommandArguments::Parse: Missing pipe name", callerName);
                    HasCommandLineError = true;
                }
            }
        }

        public string GetPipeName()
        {
            return _pipeName;
        }
    }
}
