/*
 * Declares retrying of an action, either with defaults or a given number of tries and seconds
 * between them, offering CloseRetry choices unless told otherwise; the generic form returns the
 * action's result.
 */
using System;
using Valdano.Installation.Interfaces;

namespace Valdano.Installation.Component.Services
{
    public interface TiRetryService
    {
        void TryAgainOrThrow(Action action,TeUserInteractionChoices choices = TeUserInteractionChoices.CloseRetry);
        void TryAgainOrThrow(Action action, int maxTries, int secondsBetweenTries, TeUserInteractionChoices choices = TeUserInteractionChoices.CloseRetry);
        T TryAgainOrThrow<T>(Func<T> action, TeUserInteractionChoices choices = TeUserInteractionChoices.CloseRetry);
    }
}
