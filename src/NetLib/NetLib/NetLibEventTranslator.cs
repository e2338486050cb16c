/*
 * Turns event-argument objects passed to Translate into calls on one of three typed events, chosen
 * by the argument's exact runtime type. PortForwardingConfigurator subscribes to all three and
 * re-raises them publicly. The translator also keeps the ConfigurationParams it was built with and
 * returns that same instance through ConfiguratorParams.
 */
using System.Runtime.CompilerServices;
using NativeLayer;

namespace NetLib;

internal class NetLibEventTranslator : EventTranslator
{
	private ConfigurationParams m_cfgParamsPtr;

	internal NetLibEventTranslator(ConfigurationParams cfgParams)
	{
		m_cfgParamsPtr = cfgParams;
	}

	internal event StatusUpdatedHandler StatusUpdated;

	protected void raise_StatusUpdated(StatusUpdatedEventArgs value0)
	{
		var statusUpdated = StatusUpdated;
		statusUpdated?.Invoke(value0);
	}

	internal event ConfigValueUpdatedHandler ConfigValueUpdated;

	protected void raise_ConfigValueUpdated(ConfigValueUpdatedEventArgs value0)
	{
		var configValueUpdated = ConfigValueUpdated;
		configValueUpdated?.Invoke(value0);
	}

	internal event AuthenticationRequestedHandler AuthenticationRequested;

	protected void raise_AuthenticationRequested(AuthenticationRequestedEventArgs value0)
	{
		var authenticationRequested = AuthenticationRequested;
		authenticationRequested?.Invoke(value0);
	}

	/// <summary>
	/// The match uses GetType() ==, so a subclass of one of these types, or any other object, falls
	/// through every branch and nothing is raised. A null argument throws from GetType().
	/// </summary>
	internal override void Translate(object eventArgsPtr)
	{
		if (eventArgsPtr.GetType() == typeof(StatusUpdatedEventArgs))
		{
			StatusUpdated?.Invoke((StatusUpdatedEventArgs)eventArgsPtr);
		}
		else if (eventArgsPtr.GetType() == typeof(ConfigValueUpdatedEventArgs))
		{
			ConfigValueUpdated?.Invoke((ConfigValueUpdatedEventArgs)eventArgsPtr);
		}
		else if (eventArgsPtr.GetType() == typeof(AuthenticationRequestedEventArgs))
		{
			AuthenticationRequested?.Invoke((AuthenticationRequestedEventArgs)eventArgsPtr);
		}
	}

	internal ConfigurationParams ConfiguratorParams
	{
		get
		{
			var configuratorParams = m_cfgParamsPtr;
			return configuratorParams;
		}
	}

	internal delegate void StatusUpdatedHandler(StatusUpdatedEventArgs eventArgsPtr);

	internal delegate void ConfigValueUpdatedHandler(ConfigValueUpdatedEventArgs eventArgsPtr);

	internal delegate void AuthenticationRequestedHandler(AuthenticationRequestedEventArgs eventArgsPtr);
}
