namespace Locking
{
    using Locking;
    using System.Threading.Tasks;
    using System.ServiceModel;


    [System.CodeDom.Compiler.GeneratedCodeAttribute("dotnet-svcutil", "1.0.0.1")]
    [System.ServiceModel.ServiceContractAttribute(Namespace="Lanmetec", ConfigurationName="Locking.ILocking")]
    internal interface ILocking
    {

        // Begin/End form: Mono's WCF client does not complete Task-based operations; the message is the same.
        [System.ServiceModel.OperationContractAttribute(Action = "IMM/ILocking/Perform", ReplyAction="IMM/ILocking/PerformResponse", AsyncPattern = true)]
        System.IAsyncResult BeginPerform(int operation, byte[] data, System.AsyncCallback callback, object asyncState);

        System.Tuple<int, byte[]> EndPerform(System.IAsyncResult result);
    }

}
