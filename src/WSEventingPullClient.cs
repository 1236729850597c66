namespace MinoTia.WSEventing {
    using System;
    using System.Diagnostics;
    using System.Xml.Serialization;
    using System.ServiceModel;
    using System.ServiceModel.Channels;
    
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "3.0.0.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    public class WSEventingPullClient : System.ServiceModel.ClientBase<IWSEventingPull>, IWSEventingPull,System.IDisposable {
        private WSEventingPullClient _instance;
        private string _endpointConfigurationName;
        private string _remoteAddress;
        private EndpointAddress _endpointAddress;
        private Binding _binding;

        private bool CheckProxyInstance()
        {
            try
            {
                if (_instance == null)
                {
                    return false;
                }

                if (_instance.State == CommunicationState.Faulted)
                {
                    return false;
                }

                if (_instance.State == CommunicationState.Closed)
                {
                    return false;
                }

                if (_instance.State == CommunicationState.Closing)
                {
                    return false;
                }

                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        private void InitProxyInstance()
        {
            try
            {
                if (_instance != null)
                {
                    if (_instance.State != CommunicationState.Faulted)
                    {
                        _instance.Close();
                    }
                    else
                    {
                        _instance.Abort();
                    }
                }
            }
            catch (Exception)
            {
            }

            if (_binding != null)
            {
                _instance = new WSEventingPullClient(_binding, _endpointAddress);
            }
            else if (_endpointAddress != null)
            {
                _instance = new WSEventingPullClient(_endpointConfigurationName, _endpointAddress);
            }
            else if (_remoteAddress != null)
            {
                _instance = new WSEventingPullClient(_endpointConfigurationName, _remoteAddress);
            }
            else if (_endpointConfigurationName != null)
            {
                _instance = new WSEventingPullClient(_endpointConfigurationName);
            }
            else
            {
                _instance = new WSEventingPullClient();
            }
        }

        private bool CheckThrownException(Exception e)
        {
            if (e is System.ServiceModel.Security.MessageSecurityException)
            {
                return true;
            }

            if (e is FaultException)
            {
                return false;
            }

            if (e is CommunicationException)
            {
                return true;
            }

            if (e is TimeoutException)
            {
                return true;
            }

            return false;
        }
    
        void IDisposable.Dispose()
        {
            this.Close();
        }
    
        public void Close()
        {
            try
            {
                if (_instance != null)
                {
                    ((ClientBase<IWSEventingPull>)_instance).Close();
                }

                if (_instance != this )
                {
                    base.Close();
                }
            }
            catch (Exception)
            {
                // a channel that can't be closed is aborted
                this.Abort();
            }
        }

        public void Abort()
        {
            try
            {
                if (_instance != null)
                {
                    ((ClientBase<IWSEventingPull>)_instance).Abort();
                }

                if (_instance != this)
                {
                    base.Abort();
                }
            }
            catch (Exception)
            {
            }
        }

        public WSEventingPullClient() {
            _instance = this;
        }
        
        public WSEventingPullClient(string endpointConfigurationName) : 
                base(endpointConfigurationName) {
            _instance = this;
            _endpointConfigurationName = endpointConfigurationName;
        }
        
        public WSEventingPullClient(string endpointConfigurationName, string remoteAddress) : 
                base(endpointConfigurationName, remoteAddress) {
            _instance = this;
            _endpointConfigurationName = endpointConfigurationName;
            _remoteAddress = remoteAddress;
        }
        
        public WSEventingPullClient(string endpointConfigurationName, EndpointAddress remoteAddress) : 
                base(endpointConfigurationName, remoteAddress) {
            _instance = this;
            _endpointConfigurationName = endpointConfigurationName;
            _endpointAddress = remoteAddress;
        }
        
        public WSEventingPullClient(System.ServiceModel.Channels.Binding binding, EndpointAddress remoteAddress) : 
                base(binding, remoteAddress) {
            _instance = this;
            _binding = binding;
            _endpointAddress = remoteAddress;
        }

        public string GetMessages(string deliveryTo, string subscriptionTopic) {
            
            if (!CheckProxyInstance())
            {
                InitProxyInstance();
            }

            try
            {
                return _instance.Channel.GetMessages(deliveryTo, subscriptionTopic);
            }
            catch (Exception e)
            {
                if (!CheckThrownException(e))
                {
                    throw;
                }

                InitProxyInstance();
                return _instance.Channel.GetMessages(deliveryTo, subscriptionTopic);
            }
        }

        public void ConfirmMessage(string deliveryTo, string messageId) {
            
            if (!CheckProxyInstance())
            {
                InitProxyInstance();
            }

            try
            {
                _instance.Channel.ConfirmMessage(deliveryTo, messageId);
            }
            catch (Exception e)
            {
                if (!CheckThrownException(e))
                {
                    throw;
                }

                InitProxyInstance();
                _instance.Channel.ConfirmMessage(deliveryTo, messageId);
            }
        }
    }
}
