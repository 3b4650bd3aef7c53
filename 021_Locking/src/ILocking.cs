namespace Locking
{
    using Locking;
    using System.Threading.Tasks;
    using System.ServiceModel;


    [System.CodeDom.Compiler.GeneratedCodeAttribute("dotnet-svcutil", "1.0.0.1")]
    [System.ServiceModel.ServiceContractAttribute(Namespace="Lanmetec", ConfigurationName="Locking.ILocking")]
    internal interface ILocking
    {

        [System.ServiceModel.OperationContractAttribute(Action = "IMM/ILocking/Perform", ReplyAction="IMM/ILocking/PerformResponse")]
        System.Threading.Tasks.Task<System.Tuple<int, byte[]>> PerformAsync(int operation, 
                                                                                    byte[] data);
    }

}
