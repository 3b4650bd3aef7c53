namespace Locking
{
    using System;
    using System.Diagnostics;
    using Locking;
    using System.Threading.Tasks;
    using System.ServiceModel;
    
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("dotnet-svcutil", "1.0.0.1")]
    internal class LockingClient : System.ServiceModel.ClientBase<Locking.ILocking>, Locking.ILocking
    {
        
        public LockingClient() : 
                base(LockingClient.GetDefaultBinding(), LockingClient.GetDefaultEndpointAddress())
        {
            this.Endpoint.Name = EndpointConfiguration.NetTcpBinding_ILocking.ToString();
        }

        public LockingClient(EndpointConfiguration endpointConfiguration) : 
                base(LockingClient.GetBindingForEndpoint(endpointConfiguration), LockingClient.GetEndpointAddress(endpointConfiguration))
        {
            this.Endpoint.Name = endpointConfiguration.ToString();
        }

        public LockingClient(EndpointConfiguration endpointConfiguration, string remoteAddress) : 
                base(LockingClient.GetBindingForEndpoint(endpointConfiguration), new System.ServiceModel.EndpointAddress(remoteAddress))
        {
            this.Endpoint.Name = endpointConfiguration.ToString();
        }

        public LockingClient(EndpointConfiguration endpointConfiguration, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(LockingClient.GetBindingForEndpoint(endpointConfiguration), remoteAddress)
        {
            this.Endpoint.Name = endpointConfiguration.ToString();
        }

        public LockingClient(System.ServiceModel.Channels.Binding binding, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(binding, remoteAddress)
        {
        }
        
        public System.Threading.Tasks.Task<System.Tuple<int, byte[]>> PerformAsync(int operation, byte[] data)
        {
            return System.Threading.Tasks.Task<System.Tuple<int, byte[]>>.Factory.FromAsync(base.Channel.BeginPerform, base.Channel.EndPerform, operation, data, null);
        }

        System.IAsyncResult Locking.ILocking.BeginPerform(int operation, byte[] data, System.AsyncCallback callback, object asyncState) => base.Channel.BeginPerform(operation, data, callback, asyncState);

        System.Tuple<int, byte[]> Locking.ILocking.EndPerform(System.IAsyncResult result) => base.Channel.EndPerform(result);


		public virtual System.Threading.Tasks.Task OpenAsync()
		{
			return System.Threading.Tasks.Task.Factory.FromAsync(((System.ServiceModel.ICommunicationObject)(this)).BeginOpen(null, null), new Action<IAsyncResult>(((System.ServiceModel.ICommunicationObject)(this)).EndOpen));
		}


		public virtual System.Threading.Tasks.Task CloseAsync()
		{
			return System.Threading.Tasks.Task.Factory.FromAsync(((System.ServiceModel.ICommunicationObject)(this)).BeginClose(null, null), new Action<IAsyncResult>(((System.ServiceModel.ICommunicationObject)(this)).EndClose));
		}
        

        
        private static System.ServiceModel.Channels.Binding GetBindingForEndpoint(EndpointConfiguration endpointConfiguration)
        {
            if ((endpointConfiguration == EndpointConfiguration.NetTcpBinding_ILocking))
            {
                System.ServiceModel.NetTcpBinding result = new System.ServiceModel.NetTcpBinding();
                result.MaxBufferSize = int.MaxValue;
                result.ReaderQuotas = System.Xml.XmlDictionaryReaderQuotas.Max;
                result.MaxReceivedMessageSize = 2147483647;
                result.Security.Mode = System.ServiceModel.SecurityMode.None;
                return result;
            }
            throw new System.InvalidOperationException(string.Format("Could not find endpoint with name \'{0}\'.", endpointConfiguration));
        }
        
        private static System.ServiceModel.EndpointAddress GetEndpointAddress(EndpointConfiguration endpointConfiguration)
        {
            if ((endpointConfiguration == EndpointConfiguration.NetTcpBinding_ILocking))
            {
                return new System.ServiceModel.EndpointAddress("net.tcp://localhost:5776/Lanmetec/MetaLocker");
            }
            throw new System.InvalidOperationException(string.Format("Could not find endpoint with name \'{0}\'.", endpointConfiguration));
        }
        
        private static System.ServiceModel.Channels.Binding GetDefaultBinding()
        {
            return LockingClient.GetBindingForEndpoint(EndpointConfiguration.NetTcpBinding_ILocking);
        }
        
        private static System.ServiceModel.EndpointAddress GetDefaultEndpointAddress()
        {
            return LockingClient.GetEndpointAddress(EndpointConfiguration.NetTcpBinding_ILocking);
        }
        
        public enum EndpointConfiguration
        {
            
            NetTcpBinding_ILocking,
        }
    }
}
