/*
 * Writes timestamped lines to one log file, flushing after each line. A lock around every write
 * and around Dispose lets several threads share one instance.
 */
using System;
using System.IO;

namespace ServiceRunner
{
	internal class Logger : IDisposable
	{
		public Logger(string filePath)
		{
			try
			{
				// FileMode.Create empties any existing file with this name, and FileShare.Read
				// lets others read the log while it is open.
				FileStream fileHandle = new FileStream(filePath, FileMode.Create, FileAccess.ReadWrite, FileShare.Read);
				_writer = new StreamWriter(fileHandle);
			}
			catch(Exception e)
			{
				_writer = null;
				throw new System.IO.IOException(string.Format("Unable to open logging in file '{0}'", filePath), e);
			}
		}

		public void Log(string format, params object[] arg)
		{
			lock(_syncObject)
			{
				// After Dispose clears _writer, calls to Log do nothing.
				if(_writer != null)
				{
					_writer.Write("{0}    ", DateTime.Now.ToString(_timeStampFormat));
					_writer.WriteLine(format, arg);
					_writer.Flush();
				}
			}
		}

		public void Dispose()
		{
			lock(_syncObject)
			{
				_writer.Close();
				_writer.Dispose();
				_writer = null;
			}
		}

		private StreamWriter _writer;
		private readonly object _syncObject = new object();

		private string _timeStampFormat = "yyyy-MM-dd HH:mm:ss.fff"; // milliseconds
	}
}
