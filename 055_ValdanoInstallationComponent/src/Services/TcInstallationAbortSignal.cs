/*
 * Routes installation control signals by client id: clients register either to receive interrupt,
 * continue and abort, or to learn whether an abort is currently possible. Registering an abort
 * receiver tells every is-abort-possible listener true, and unsubscribing tells them whether any
 * abort receiver remains. Each publish snapshots the receivers under the shared lock and delivers
 * to them in order through an asynchronously invoked delegate, so the caller does not wait for
 * delivery.
 */
using Valdano.Annotations;
using Valdano.Annotations.Code;

namespace Valdano.Installation.Component.Services
{
   using System;
   using System.Collections.Generic;
   using System.Linq;

   using Valdano.Installation.Component.Interface.Services;

   [Singleton]
   [UsedImplicitly]
   internal class TcInstallationAbortSignal : TiInstallationAbortSignal
   {
      #region Fields

      /// <summary>
      /// Keyed by client id, so subscribing again with the same id replaces the earlier callback.
      /// </summary>
      private readonly Dictionary<string, TiInstallationAbortCallback> installationAbortCallbacks
         = new Dictionary<string, TiInstallationAbortCallback>();

      private readonly Dictionary<string, TiIsAbortPossibleCallback> isAbortPossibleCallbacks =
         new Dictionary<string, TiIsAbortPossibleCallback>();

      /// <summary>
      /// Guards both dictionaries; it is released before any callback runs.
      /// </summary>
      private readonly object syncRoot = new object();

      #endregion

      #region Methods

      public void Subscribe(string clientId, TiInstallationAbortCallback callback)
      {
         lock (syncRoot)
         {
            installationAbortCallbacks[clientId] = callback;
         }
         Publish(isAbortPossibleCallbacks, c => c.ReceiveIsAbortPossible(true));
      }

      public void Subscribe(string clientId, TiIsAbortPossibleCallback callback)
      {
         lock (syncRoot)
         {
            isAbortPossibleCallbacks[clientId] = callback;
         }
      }

      public void Unsubscribe(string clientId)
      {
         bool isAbortPossible;
         lock (syncRoot)
         {
            installationAbortCallbacks.Remove(clientId);
            isAbortPossibleCallbacks.Remove(clientId);
            // Read inside the lock right after the removal; with two abort receivers, removing one
            // publishes true and removing the last publishes false.
            isAbortPossible = installationAbortCallbacks.Any();
         }
         Publish(
            isAbortPossibleCallbacks,
            c => c.ReceiveIsAbortPossible(isAbortPossible));
      }

      public void PublishInterrupt()
      {
         Publish(installationAbortCallbacks, c => c.ReceiveInterrupt());
      }

      public void PublishContinue()
      {
         Publish(installationAbortCallbacks, c => c.ReceiveContinue());
      }

      public void PublishAbort()
      {
         Publish(installationAbortCallbacks, c => c.ReceiveAbort());
      }

      private void Publish<T>(Dictionary<string, T> callbacks, Action<T> receiveCall)
      {
         // Takes a copy of the subscribers before delivery, so a Subscribe or Unsubscribe during
         // delivery on the pool thread does not affect the round in progress.
         List<T> snapshot;
         lock (syncRoot)
         {
            snapshot = callbacks.Values.ToList();
         }

         Action publisher = () =>
            {
               foreach (var callback in snapshot)
               {
                  receiveCall(callback);
               }
            };

         // PublishFinished ends the asynchronous call, and any exception a receiver threw is
         // caught and ignored there.
         publisher.BeginInvoke(PublishFinished, null);
      }

      private static void PublishFinished(IAsyncResult iar)
      {
         var publisher = (Action) ((System.Runtime.Remoting.Messaging.AsyncResult) iar).AsyncDelegate;
         try
         {
            publisher.EndInvoke(iar);
         }
         catch (Exception)
         {
            // Ignore.
         }
      }

      #endregion
   }
}
