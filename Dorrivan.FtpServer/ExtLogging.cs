using System;
using Dorrivan.Services.CommonInterfaces;

namespace Dorrivan.FtpServer
{
	///<summary>
	/// ERweiterte Log-Methoden
	///</summary>
	public static class ExtLogging
	{
		private static bool _isExtendedMode = true;

		///<summary>
		/// Schaltet den ErrorModus ("+" für das Lib-Log und "" für Windows-Event-Log-Entry)
		///</summary>
		public static bool IsExtendedMode
		{
			get { return _isExtendedMode; }
			set
			{
				_isExtendedMode = value;
			}
		}

		///<summary>
		/// Error-Logging
		///</summary>
		public static void Error(ILoggingServiceCommon ls, Type executingType, string context, string messageDetail, string messageCustomer)
		{
			try
			{
				if(ls == null)
				{
					return;
				}

				if(!_isExtendedMode)
				{
					if(null == messageCustomer)
					{
						return;
					}
					// nur bei = geht die Detail-Message ins ausgehende Lib-Log und ins Windows-Eventlog
					if(messageCustomer == @"=")
					{
						ls.Error(executingType, messageDetail);
					}
					else
					{
						// wenn es eine Error-Customer-Message gibt (String kann beliebig sein, siehe Common-Variablen!)
						// zusätzlich ins Customer Wind-Event-Log
						ls.Error(executingType, messageCustomer);
					}
				}
				else
				{
					// alle Meldungen ins offiziele Lib-Log und in das Windows-Log-Event (hier steht der Text beanwortetung DIN EN ...)
					ls.Error(executingType, context + messageDetail);
				}
			}
			catch
			{
				
			}
		}

		///<summary>
		/// Info-Logging
		///</summary>
		public static void Info(ILoggingServiceCommon ls, Type executingType, string context, string messageDetail, string messageCustomer)
		{
			try
			{
				if (ls == null)
				{
					return;
				}

				if (!_isExtendedMode)
				{
					if (null == messageCustomer)
					{
						return;
					}
					// nur bei = geht die Detail-Message ins ausgehende Lib-Log und ins Windows-Eventlog
					if (messageCustomer == @"=")
					{
						ls.Info(executingType, messageDetail);
					}
					else
					{
						// wenn es eine Info-Customer-Message gibt (String kann beliebig sein, siehe Common-Variablen!)
						// zusätzlich ins Customer Wind-Event-Log
						ls.Info(executingType, messageCustomer);
					}
				}
				else
				{
					// alle Meldungen ins offiziele Lib-Log und in das Windows-Log-Event (hier steht der Text beanwortetung DIN EN ...)
					ls.Info(executingType, context + messageDetail);
				}
			}
			catch
			{
				
			}
		}
	}
}
