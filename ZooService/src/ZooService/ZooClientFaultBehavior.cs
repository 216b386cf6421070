using System;
using System.Collections.ObjectModel;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;

namespace ZooService
{
  /// <summary>
  /// Sends workstations the reason of each fault that the client service throws on purpose, while
  /// exception details stay off for that host: Mono's dispatcher would otherwise replace those
  /// faults too with its generic internal-error fault. The reason goes under an InternalServiceFault
  /// code, as the dispatcher sends it with details on, since the service's numeric fault codes are
  /// no valid XML names.
  /// </summary>
  class ZooClientFaultBehavior : IServiceBehavior, IErrorHandler
  {
    public void AddBindingParameters(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase, Collection<ServiceEndpoint> endpoints, BindingParameterCollection bindingParameters)
    {
    }

    public void ApplyDispatchBehavior(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase)
    {
      foreach (ChannelDispatcher dispatcher in serviceHostBase.ChannelDispatchers)
        dispatcher.ErrorHandlers.Add(this);
    }

    public void Validate(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase)
    {
    }

    public bool HandleError(Exception error)
    {
      return false;
    }

    public void ProvideFault(Exception error, MessageVersion version, ref Message fault)
    {
      FaultException faultException = error as FaultException;
      if (null != faultException)
        fault = Message.CreateMessage(version, new FaultCode("InternalServiceFault"), faultException.Message, faultException.Action);
    }
  }
}
