using System;
using System.Configuration;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Configuration;

namespace MinoTia.WSEventing.Notifications
{
    /// <summary>
    /// Channel factory for the client endpoint of the given name, read from the configuration
    /// file at the given path rather than from the program's own. Its channels send every
    /// operation's message as a request over the endpoint's binding, so that both the channel's
    /// IRequestChannel members and the contract's operations reach the remote endpoint.
    /// </summary>
    public class CustomClientChannel<T> : ChannelFactory<T>
    {
        private string _configurationPath;

        public CustomClientChannel(string endpointConfigurationName, EndpointAddress address, string configurationPath)
            : base(typeof(T))
        {
            _configurationPath = configurationPath;
            InitializeEndpoint(endpointConfigurationName, address);
        }

        /// <summary>
        /// Takes the binding and, when none was given, the address of the named client endpoint.
        /// </summary>
        protected override void ApplyConfiguration(string configurationName)
        {
            ExeConfigurationFileMap map = new ExeConfigurationFileMap();
            map.ExeConfigFilename = _configurationPath;
            ServiceModelSectionGroup group = ServiceModelSectionGroup.GetSectionGroup(
                System.Configuration.ConfigurationManager.OpenMappedExeConfiguration(map, ConfigurationUserLevel.None));
            foreach (ChannelEndpointElement element in group.Client.Endpoints)
            {
                if (element.Name != configurationName)
                    continue;
                BindingCollectionElement bindings = group.Bindings[element.Binding];
                Binding binding = (Binding)Activator.CreateInstance(bindings.BindingType);
                foreach (IBindingConfigurationElement configured in bindings.ConfiguredBindings)
                {
                    if (configured.Name == element.BindingConfiguration)
                        configured.ApplyConfiguration(binding);
                }
                Endpoint.Binding = binding;
                if (Endpoint.Address == null)
                    Endpoint.Address = new EndpointAddress(element.Address);
                return;
            }
            throw new InvalidOperationException(string.Format("No client endpoint {0} in {1}", configurationName, _configurationPath));
        }

        public override T CreateChannel(EndpointAddress address, Uri via)
        {
            IChannelFactory<IRequestChannel> factory = Endpoint.Binding.BuildChannelFactory<IRequestChannel>(new BindingParameterCollection());
            factory.Open();
            return (T)new RequestChannelProxy(factory, factory.CreateChannel(address, via ?? address.Uri)).GetTransparentProxy();
        }

        /// <summary>
        /// Passes the channel members to the request channel; Request, and any other member, sends
        /// its message argument to the remote address as a request and answers the reply.
        /// </summary>
        private class RequestChannelProxy : RealProxy
        {
            private IChannelFactory<IRequestChannel> _factory;
            private IRequestChannel _channel;

            public RequestChannelProxy(IChannelFactory<IRequestChannel> factory, IRequestChannel channel)
                : base(typeof(T))
            {
                _factory = factory;
                _channel = channel;
            }

            public override IMessage Invoke(IMessage msg)
            {
                IMethodCallMessage call = (IMethodCallMessage)msg;
                try
                {
                    object result;
                    if (call.MethodName != "Request" && call.MethodBase.DeclaringType.IsAssignableFrom(typeof(IRequestChannel)))
                    {
                        result = call.MethodBase.Invoke(_channel, call.Args);
                        if (call.MethodName == "Close" || call.MethodName == "Abort")
                            _factory.Close();
                    }
                    else
                    {
                        // addressed to the remote endpoint, as a WCF client addresses each message;
                        // the HTTP headers of a received message stay with the request it came in
                        Message message = (Message)call.Args[0];
                        message.Headers.To = _channel.RemoteAddress.Uri;
                        message.Properties.Remove(HttpRequestMessageProperty.Name);
                        Message reply = call.Args.Length > 1 ? _channel.Request(message, (TimeSpan)call.Args[1]) : _channel.Request(message);
                        result = ((System.Reflection.MethodInfo)call.MethodBase).ReturnType == typeof(void) ? null : reply;
                    }
                    return new ReturnMessage(result, null, 0, call.LogicalCallContext, call);
                }
                catch (System.Reflection.TargetInvocationException ex)
                {
                    return new ReturnMessage(ex.InnerException, call);
                }
                catch (Exception ex)
                {
                    return new ReturnMessage(ex, call);
                }
            }
        }
    }
}
