/*
 * Reads a device's configuration by switching on the settings' WiFiDeviceType. Only the Lantronix
 * case is handled: a socket device loads the configuration over the network, and its settings
 * replace the stored ones.
 */
namespace Pelroria
{
	public class GetDeviceConfigurationCommand
	{
	    readonly DeviceFinder _deviceFinder;
		IWiFiSettings _deviceSettings;

	    public GetDeviceConfigurationCommand(IWiFiSettings deviceSettings, DeviceFinder deviceFinder)
	    {
	        _deviceSettings = deviceSettings;
	        _deviceFinder = deviceFinder;
	    }


		public void Execute()
		{
			switch (_deviceSettings.WiFiDeviceType)
			{
				case WiFiDeviceType.Lantronix:
					var lanSettings = _deviceSettings as LantronixSettings;
					if (lanSettings != null)
					{
						var device = new LantronixSocketDevice(lanSettings, _deviceFinder);
				        device.GetConfiguration();
				        _deviceSettings = device.Settings;
					}
					break;
			}
		}
	}
}
