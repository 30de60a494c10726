using System;
using System.Collections.Generic;
using System.IO;

namespace Subspace.Net2.Logging
{
    /**
     * Android style logging system. To initialize a log pipe, specify a TextWriter object
     * that you wish to receive log messages, and a message filter string.
     * 
     * Supported levels:
     * D: debug messages
     * I: less important messages
     * W: messages about errors that are more rare, or someone tampering with the system
     * E: unexpected errors
     * 
     * There can be many named pipes; each message is written to all of them.
     */
    public class Logger
    {
        /// <summary>
        /// Off by default; while it stays false, Log writes nothing and file logs are not opened.
        /// </summary>
        public static bool LoggingEnabled = false;
        /// <summary>
        /// Shared by all threads; Log, OpenLog and CloseLog lock on this list.
        /// </summary>
        private static List<LogPipe> logs = new List<LogPipe>();

        /**
         * Writes the log level, sender class name, and content to text to all the available
         * textstreams.
         *
         * @param level Level for the message, see above
         * @param sender Name of the class sending this log message
         * @param message Content of the message
         */
        public static void Log(Char level, String sender, String message)
        {
            if (LoggingEnabled)
            {
                // The lock stops pipes being iterated by two Log calls at once.
                lock (logs)
                {
                    foreach (LogPipe l in logs)
                    {
                        l.Write(level, sender, message);
                    }
                }
            }
        }


        /**
         * Writes the log level, sender class name, and content to text to all the available
         * textstreams.
         *
         * @param level Level for the message, see above
         * @param sender Name of the class sending this log message
         * @param message Content of the message
         * @param arg0 Argument for the message content {0}
         */
        public static void Log(Char level, String sender, String message, Object arg0)
        {
            // String.Format throws on a malformed format string, so a bad message text raises an
            // exception in the caller.
            Log(level, sender, String.Format(message, arg0));
        }

        /**
         * Writes the log level, sender class name, and content to text to all the available
         * textstreams.
         *
         * @param level Level for the message, see above
         * @param sender Name of the class sending this log message
         * @param message Content of the message
         * @param arg0 Argument for the message content {0}
         * @param arg1 Argument for the message content {1}
         */
        public static void Log(Char level, String sender, String message, Object arg0, Object arg1)
        {
            Log(level, sender, String.Format(message, arg0, arg1));
        }

        /**
         * Writes the log level, sender class name, and content to text to all the available
         * textstreams.
         *
         * @param level Level for the message, see above
         * @param sender Name of the class sending this log message
         * @param message Content of the message
         * @param arg0 Argument for the message content {0}
         * @param arg1 Argument for the message content {1}
         * @param arg2 Argument for the message content {2}
         */
        public static void Log(Char level, String sender, String message, Object arg0, Object arg1, Object arg2)
        {
            Log(level, sender, String.Format(message, arg0, arg1, arg2));
        }

        /**
         * Writes the log level, sender class name, and content to text to all the available
         * textstreams.
         *
         * @param level Level for the message, see above
         * @param sender Name of the class sending this log message
         * @param message Content of the message
         * @param args Arguments for the message content {0}, {1}, {2}, {3}...
         */
        public static void Log(Char level, String sender, String message, params Object[] args)
        {
            Log(level, sender, String.Format(message, args));
        }


        /**
         * 
         * Opens a textstream to type messages to.
         * 
         * @param name The name of the text stream
         * @param writer The actual textstream object
         * @param filter The message filter for the text stream
         */
        public static void OpenLog(String name, TextWriter writer, String filter)
        {
            // The list is created on first use if it is null.
            if (logs == null)
            {
                logs = new List<LogPipe>();
            }

            // Names are not checked for uniqueness; two pipes may share a name, and CloseLog then
            // removes only the first.
            LogPipe l = new LogPipe(name, writer, filter);
            lock (logs)
            {
                logs.Add(l);
            }
        }


        /**
         * 
         * Opens a file to type messages to, appending to it.
         * 
         * @param name The name of the text stream
         * @param filename The file to write to
         * @param filter The message filter for the text stream
         */
        public static void OpenLog(String name, String filename, String filter)
        {
            if (LoggingEnabled)
            {
                // Opens the file for appending; the writer stays open until CloseLog closes the
                // pipe.
                TextWriter writer = new StreamWriter(filename, true);
                OpenLog(name, writer, filter);
            }
        }


        /**
         * 
         * Closes the textstream with name name, and removes it from the logs.
         * 
         * @param name The name of the text stream
         */
        public static void CloseLog(String name)
        {
            lock (logs)
            {
                LogPipe remove = null;
                foreach (LogPipe l in logs)
                {
                    if (l.name.Equals(name))
                    {
                        remove = l;
                        remove.Close();
                        break;
                    }
                }
                // If no pipe matches, remove stays null and List.Remove just returns false.
                logs.Remove(remove);
            }
        }
    }
}
