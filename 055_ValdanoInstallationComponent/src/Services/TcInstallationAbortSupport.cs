/*
 * Per-client abort state that an installation step polls: Enable registers this object with the
 * shared abort signal under a fresh GUID, Disable removes it, and the Receive methods set the
 * flags the step reads. After an interrupt, the next CheckAbortRequested blocks until a continue
 * or abort arrives, then reports whether to abort.
 */
namespace Valdano.Installation.Component.Services
{
   using System;
   using System.Globalization;
   using System.Threading;

   using Valdano.Annotations.Code;
   using Valdano.Installation.Component.Interface.Services;
   using Valdano.Installation.Interfaces.Exceptions;

   /// <summary>
   /// <see cref="TiInstallationAbortSupport"/>.
   /// </summary>
   [UsedImplicitly]
   internal class TcInstallationAbortSupport : TiInstallationAbortCallback, TiInstallationAbortSupport
   {
      #region Fields

      private readonly string clientId = Guid.NewGuid().ToString("D", CultureInfo.InvariantCulture);

      /// <summary>
      /// Starts signalled, so CheckAbortRequested never blocks before an interrupt has reset it.
      /// </summary>
      private readonly ManualResetEvent continueEvent = new ManualResetEvent(true);

      private bool abortRequested;
      private bool isInterrupted;
      private readonly TiInstallationAbortSignal installationAbortSignal;

      #endregion

      #region Constructor

      public TcInstallationAbortSupport(TiInstallationAbortSignal installationAbortSignal)
      {
         this.installationAbortSignal = installationAbortSignal;
      }

      #endregion

      #region Contract Methods

      public void ReceiveInterrupt()
      {
         // Reset before setting the flag, so a checker that sees the flag waits on an already
         // reset event.
         continueEvent.Reset();
         isInterrupted = true;
         abortRequested = false;
      }

      public void ReceiveContinue()
      {
         abortRequested = false;
         isInterrupted = false;
         continueEvent.Set();
      }

      public void ReceiveAbort()
      {
         abortRequested = true;
         isInterrupted = false;
         continueEvent.Set();
      }

      public bool CheckAbortRequested()
      {
         if (isInterrupted)
         {
            // Cleared before waiting so only the first check after an interrupt blocks; e.g.
            // interrupt then abort makes this call wake and return true, and ThrowIfAborted
            // throws.
            isInterrupted = false;
            continueEvent.WaitOne();
         }

         return abortRequested;
      }

      public void ThrowIfAborted()
      {
         if (CheckAbortRequested())
         {
            throw new TcInstallationAbortedException("Installation aborted by user");
         }
      }

      public void Enable()
      {
         installationAbortSignal.Subscribe(clientId, this);
      }

      public void Disable()
      {
         installationAbortSignal.Unsubscribe(clientId);
      }

      #endregion
   }
}
