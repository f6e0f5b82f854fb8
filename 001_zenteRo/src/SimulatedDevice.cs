/*
 * Device with a fixed serial number, marked preferred, whose Connect and Disconnect only toggle
 * IsConnected.
 */
namespace _zenteRo
{
	public class SimulatedDevice : Device
	{
		public SimulatedDevice(DeviceConnection connection) : base(connection)
		{
			SerialNumber = "torvolio456";
			IsPreferred = true;
		}

		public virtual void Connect()
		{
			IsConnected = true;
		}

		public virtual void Disconnect()
		{
			IsConnected = false;
		}

	}
}
