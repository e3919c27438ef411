/*
 * Extends the tunnel over the given object with a settable instance number.
 */
using MercatorTunnel;

namespace MercatorIshopNs
{
	public class TunnelIshop : MercatorTunnel.Tunnel
	{
		/// <summary>
		/// Stays -1 until the Instance setter assigns a number.
		/// </summary>
		private int instance=(-1);

		public TunnelIshop(object FoxObject) : base(FoxObject) {
		}

		public int Instance {
			get{return instance;}
			set{instance=value;}
		}

	}
}
