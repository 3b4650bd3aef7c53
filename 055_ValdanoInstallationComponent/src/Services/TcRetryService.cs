/*
 * Runs an action until it succeeds, logging each exception and sleeping between automatic
 * attempts. Once the attempt count passes the limit, each failure is shown through the dialog
 * mediator, and the user's answer decides whether to rethrow, retry or carry on. The short void
 * overload passes the class constants to the full overload, and the generic overload repeats the
 * same loop with those constants and returns the action's value.
 */
using System;
using System.Threading;
using Valdano.Installation.Interfaces;
using Valdano.Installation.Interfaces.Services;
using Valdano.Installation.Log;

namespace Valdano.Installation.Component.Services {
	public class TcRetryService : TiRetryService {
		private readonly TiLogger m_logger;
		private readonly TiUserDialogMediator m_userDialogMediator;
		const int MAX_TRIES = 10;
		private const int SECONDS_BETWEEN_TRIES = 1;

		public TcRetryService(TiLogger logger, TiUserDialogMediator userDialogMediator) {
			m_logger = logger;
			m_userDialogMediator = userDialogMediator;
		}
		
		public void TryAgainOrThrow(Action action, TeUserInteractionChoices choices = TeUserInteractionChoices.ABORT_RETRY_IGNORE) {
			TryAgainOrThrow(action, MAX_TRIES, SECONDS_BETWEEN_TRIES, choices);
		}

		public void TryAgainOrThrow(Action action, int maxTries, int secondsBetweenTries, TeUserInteractionChoices choices = TeUserInteractionChoices.ABORT_RETRY_IGNORE)
		{
			int i = 0;
			bool tryAgain;
			do
			{
				// The counter is raised before each attempt, so with maxTries 10, attempts 1 to 10
				// are retried automatically and the eleventh failure reaches the dialog; a
				// maxTries of zero or less sends the first failure straight to the dialog.
				tryAgain = ++i <= maxTries;
				try
				{
					action.Invoke();
					tryAgain = false;
				}
				catch (Exception e)
				{
					m_logger.Info("Exception: {0}", e);
					if (tryAgain) {
						m_logger.Info("Auto-retrying after {0} seconds...", secondsBetweenTries);
						Thread.Sleep(secondsBetweenTries * 1000);
					} else {
						m_logger.Info("Maximum number of retries reached. Asking user how to proceed...");

						TeUserInteractionResult userChoice = m_userDialogMediator.MessageBox("Error", e.Message, e.ToString(), choices);
						switch (userChoice)
						{
							case TeUserInteractionResult.Abort:
								// Rethrows the caught exception unchanged, keeping its stack
								// trace.
								throw;
							case TeUserInteractionResult.Retry:
								m_logger.Info("User chose to retry");
								// The counter is not reset, so each later failure goes straight
								// back to the dialog without sleeping.
								tryAgain = true;
								break;
							case TeUserInteractionResult.Ignore:
								m_logger.Warn("User chose to skip");
								// tryAgain is already false here, so the loop ends and the failed
								// action is skipped.
								break;
							default:
								m_logger.Error("User chose {0}, initiating rollback", userChoice);
								// Any other answer wraps the error in a new exception, keeping the
								// original as its inner exception.
								throw new Exception(e.Message, e);
						}
					}
				}
			} while (tryAgain);
		}

		public T TryAgainOrThrow<T>(Func<T> action, TeUserInteractionChoices choices = TeUserInteractionChoices.ABORT_RETRY_IGNORE) {
			int i = 0;
			bool tryAgain;
			// Stays default(T) when the user chooses Ignore, because result is only assigned on
			// success, which also ends the loop.
			T result = default(T);
			do
			{
				tryAgain = ++i <= MAX_TRIES;
				try
				{
					result = action.Invoke();
					tryAgain = false;
				}
				catch (Exception e)
				{
					m_logger.Info("Exception: {0}", e);
					if (tryAgain) {
						m_logger.Info("Auto-retrying after {0} seconds...", SECONDS_BETWEEN_TRIES);
						Thread.Sleep(SECONDS_BETWEEN_TRIES * 1000);
					} else {
						m_logger.Info("Maximum number of retries reached. Asking user how to proceed...");
						
						TeUserInteractionResult userChoice = m_userDialogMediator.MessageBox("Error", e.Message, e.ToString(), choices);
						switch (userChoice)
						{
							case TeUserInteractionResult.Abort:
								throw;
							case TeUserInteractionResult.Retry:
								m_logger.Info("User chose to retry");
								tryAgain = true;
								break;
							case TeUserInteractionResult.Ignore:
								m_logger.Warn("User chose to skip");
								break;
							default:
								m_logger.Error("User chose {0}, initiating rollback", userChoice);
								throw new Exception(e.Message, e);
						}
					}
				}
			} while (tryAgain);
			return result;
		}
	}
}
