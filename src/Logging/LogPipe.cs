using System;
using System.IO;

namespace Subspace.Net2.Logging
{
    class LogPipe
    {
        private TextWriter writer;
        private string filter;
        internal readonly string name;

        /// <summary>
        /// Make a LogPipe, a file that network logging writes to.
        /// </summary>
        /// <param name="name">The name of the file being written.</param>
        /// <param name="writer">A filestream to which the network logging will be written</param>
        /// <param name="filter">A list of priorities that will be sent to this log.  If null, 
        /// will log everything.</param>
        public LogPipe(string name, TextWriter writer, string filter)
        {
            this.name = name;
            this.writer = writer;
            this.filter = filter;
            // Locking on the writer serialises lines when several pipes share one writer.
            lock (writer)
            {
                writer.WriteLine("----------Log \"{0}\" Opened {1} {2}----------", name, DateTime.Now.ToShortDateString(), DateTime.Now.ToShortTimeString( ));
            }

        }

        /// <summary>
        /// Write a logging message to the pipe.
        /// </summary>
        /// <param name="level">the priority of the message.  If this LogPipe does not have a filter or the filter includes the level,
        /// the message is logged.</param>
        /// <param name="sender">The name of the object or function that is sending the message</param>
        /// <param name="message">The text message to go on the log.</param>
        public void Write( char level, String sender, String message )
        {
            // The filter is a string of level characters. A null filter logs every level.
            if (filter == null || filter.Contains(level.ToString()))
            {
                lock (writer)
                {
                    writer.WriteLine("<{0}> {1} {2} ({3}): {4}", level, DateTime.Now.ToShortDateString(),
                        DateTime.Now.ToShortTimeString(), sender, message);
                    // Flushed after every line, so the log is current even if the process stops
                    // abruptly.
                    writer.Flush();
                }
            }
        }

        /// <summary>
        /// Writes the footer and closes the writer. Write must not be called afterwards.
        /// </summary>
        public void Close()
        {
            writer.WriteLine("----------Log Closed {0} {1}----------", DateTime.Now.ToShortDateString( ), DateTime.Now.ToShortTimeString( ) );
            writer.Close( );
            writer.Dispose( );
        }
    }
}
