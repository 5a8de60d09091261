/*
 * Collects log messages in a static buffer until a Burn engine is set, then sends them to that
 * engine. Each Message, Notice, Warning or Error call formats its text, wraps it in a typed
 * LogMessage with a matching prefix, and passes it to AddEntry. AddEntry buffers the entry while
 * no engine is known. Otherwise it flushes any backlog and then sends the new entry. Only entries
 * whose type is within Level reach the engine, all at verbose level.
 */
using System;
using System.Collections.Generic;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using BalCA;

namespace Intel.My.Bootstrapper.UX.Models
{
	class LogMessage
	{
		/// <summary>
		/// A message of "disk full" with the prefix Warning becomes "Warning: disk full". A null or
		/// empty message becomes an empty string with no prefix.
		/// </summary>
		public LogMessage(string message = null, string prefix = null)
		{
			Type = LogMessageType.Message;
			if (!string.IsNullOrEmpty(message))
			{
				if (!string.IsNullOrEmpty(prefix))
				{
					Message = prefix + ": " + message;
				}
				else
				{
					Message = message;
				}
			}
			else
			{
				Message = "";
			}
		}

		public override string ToString()
		{
			return Message;
		}

		public LogMessageType Type { get; protected set; }
		public string Message { get; private set; }
	}

	class LogNotice : LogMessage
	{
		public LogNotice(string notice = null)
			: base(notice, "Notice")
		{
			Type = LogMessageType.Notice;
		}
	}

	class LogWarning : LogMessage
	{
		public LogWarning(string warning = null)
			: base(warning, "Warning")
		{
			Type = LogMessageType.Warning;
		}
	}

	class LogError : LogMessage
	{
		public LogError(string error = null)
			: base(error, "Error")
		{
			Type = LogMessageType.Error;
		}
	}

	static class Log
	{
		static Log()
		{
			Messages = new List<LogMessage>();
			BurnEngine = null;
			Level = LogMessageType.Message;
		}

		/// <summary>
		/// The message is a composite format string, so literal braces must be doubled.
		/// </summary>
		public static void Message(string message, params object[] args)
		{
			AddEntry(new LogMessage(string.Format(message, args), null));
		}

		public static void Notice(string notice, params object[] args)
		{
			AddEntry(new LogNotice(string.Format(notice, args)));
		}

		public static void Warning(string warning, params object[] args)
		{
			AddEntry(new LogWarning(string.Format(warning, args)));
		}

		public static void Error(string error, params object[] args)
		{
			AddEntry(new LogError(string.Format(error, args)));
		}

		/// <summary>
		/// Swaps in a new empty buffer and returns the old one, including entries the Level filter
		/// kept from the engine.
		/// </summary>
		public static List<LogMessage> Flush(bool attemptFlushToBurnEngine = true)
		{
			List<LogMessage> list = Messages;
			Messages = new List<LogMessage>();

			if (attemptFlushToBurnEngine == true && BurnEngine != null)
			{
				foreach( LogMessage m in list )
				{
					LogMessageToEngine(m);
				}
			}

			return list;
		}

		private static bool LogMessageToEngine(LogMessage logMessage)
		{
			bool returnValue = false;

			if (logMessage != null && BurnEngine != null)
			{
				// Verbosity lower numbers are higher priority: 
				if( logMessage.Type <= Level )
				{
					BurnEngine.Log(LogLevel.Verbose, logMessage.Message);
					returnValue = true;
				}
			}

			return returnValue;
		}

		private static void AddEntry( LogMessage entry )
		{
			if (BurnEngine != null)
			{
				if (Messages.Count > 0)
				{
					// Sending the backlog first keeps entries in the order they were added.
					Flush();
				}

				LogMessageToEngine(entry);
			}
			else
			{
				Messages.Add(entry);
			}
		}

		public static void SetBurnEngine(Engine burnEngine)
		{
			BurnEngine = burnEngine;
		}

		private static List<LogMessage> Messages { get; set; }
		public static LogMessageType Level { get; set; }
		private static Engine BurnEngine { get; set; }
	}
}
