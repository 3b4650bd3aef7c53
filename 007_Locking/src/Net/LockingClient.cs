/*
 * Declares the WCF service contract for the locking service: a single Perform operation that takes
 * an operation number and a byte payload and returns a result code with output bytes.
 */
using System;
using System.ServiceModel;
using System.Threading.Tasks;

namespace Locking.Net
{
    [ServiceContract(Namespace = "Lanmetec")]
    interface ILocking
    {

        [OperationContract(Action = "IMM/ILocking/Perform", ReplyAction = "IMM/ILocking/PerformResponse")]
        Tuple<int /*ret*/, byte[] /*outData*/> Perform(int operation, byte[] data);
    }
    [ServiceContract(Namespace = "Lanmetec")]
    interface ILockingChannel : ILocking
    {
        /// <summary>
        /// It carries the same Action and ReplyAction as Perform, so WCF treats PerformAsync as the
        /// Task-based form of the same operation.
        /// </summary>
        [OperationContract(Action = "IMM/ILocking/Perform", ReplyAction = "IMM/ILocking/PerformResponse")]
        Task<Tuple<int /*ret*/, byte[] /*outData*/>> PerformAsync(
            int op, byte[] data);
    }

}
