/*
 * Wraps one TCP link to a back-end instance along with the Instance that pooled it, so the link
 * can be returned to that pool, closed, or probed for reuse.
 */
using System.Collections;
using System.Net.Sockets;

namespace ZenreLor.ServletExec
{
	public class Connection
	{
		private Instance inst;
		private TcpClient client;
		
		public Connection(Instance inst, TcpClient client)
		{
			this.inst = inst;
			this.client = client;
		}
		
		public Instance getInstance()
		{
			return inst;
		}
		
		public TcpClient getClient()
		{
			return client;
		}
		
		public void free()
		{
			inst.freeConnection(this);
		}
		
		public void disconnect()
		{
            client.GetStream().Close();
			client.Close();
		}
		
		public bool isValid()
		{
        	 Socket socket = client.Client;
             ArrayList checkRead = new ArrayList();
             checkRead.Add(socket);

             ArrayList checkWrite = new ArrayList();
             checkWrite.Add(socket);

             ArrayList checkError = new ArrayList();
             checkError.Add(socket);

             // Select waits up to 1000 microseconds; an idle pooled socket that turns readable has
             // stray data or a closed peer, so it is reported as not reusable.
             Socket.Select(checkRead, checkWrite, checkError, 1000);

             if (checkError.Count  > 0 || checkRead.Count > 0 )
                 return false;

             return true;
        }

    }
}
