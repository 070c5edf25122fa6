namespace IBM.Taltavel.AccessManager.Core
{
	/// <summary>
	/// An IPv4 address held as a number, first octet highest (10.1.2.3 is 0x0A010203).
	/// </summary>
	public class IPNetworkAddress
	{
		private long address = 0;

		/// <summary>
		/// The address as a number.
		/// </summary>
		public long Address
		{
			get { return address; }
			set { address = value; }
		}

		/// <summary>
		/// The address in dotted decimal form, for example 10.1.2.3.
		/// </summary>
		public string AddressDottedDecimal
		{
			get
			{
				return ((address >> 24) & 0xFF) + "." + ((address >> 16) & 0xFF) + "."
					+ ((address >> 8) & 0xFF) + "." + (address & 0xFF);
			}
		}
	}

	/// <summary>
	/// An IPv4 network: a network address and its netmask.
	/// </summary>
	public class IPNetwork
	{
		private IPNetworkAddress network = new IPNetworkAddress();

		private IPNetworkAddress netmask = new IPNetworkAddress();

		/// <summary>
		/// The network address.
		/// </summary>
		public IPNetworkAddress Network
		{
			get { return network; }
		}

		/// <summary>
		/// The netmask.
		/// </summary>
		public IPNetworkAddress Netmask
		{
			get { return netmask; }
		}

		/// <summary>
		/// Two networks are equal when their network addresses and netmasks are.
		/// </summary>
		public override bool Equals(object obj)
		{
			IPNetwork other = obj as IPNetwork;
			return other != null && other.Network.Address == network.Address
				&& other.Netmask.Address == netmask.Address;
		}

		/// <summary>
		/// A hash code that agrees with Equals.
		/// </summary>
		public override int GetHashCode()
		{
			return (network.Address ^ (netmask.Address << 7)).GetHashCode();
		}
	}
}
