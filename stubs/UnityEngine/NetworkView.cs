// Stand-in for the engine's NetworkView: the component through which a GameObject sends RPCs; the
// receiving side calls the [RPC] method of that name on the GameObject that holds the view of the
// same view id (see StandIn.NetTransport for the ids and the wire).
using StandIn;

namespace UnityEngine
{
	public sealed class NetworkView : Behaviour
	{
		private NetworkStateSynchronization m_stateSynchronization;

		public NetworkStateSynchronization stateSynchronization
		{
			get { return m_stateSynchronization; }
			set { m_stateSynchronization = value; }
		}

		public void RPC(string name, RPCMode mode, params object[] args)
		{
			NetTransport.SendRpc(this, name, mode, default(NetworkPlayer), args);
		}

		public void RPC(string name, NetworkPlayer target, params object[] args)
		{
			NetTransport.SendRpc(this, name, null, target, args);
		}
	}
}
