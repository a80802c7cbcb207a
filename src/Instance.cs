/*
 * Keeps a pool of open TCP connections to one back-end address and port. getNextConnection hands
 * out the oldest idle connection that passes a probe and closes stale ones. When none is left, it
 * opens poolIncrement new ones and keeps all but the last in the pool. freeConnection takes a
 * connection back unless the pool already holds poolMaxIdle; both methods lock the list so
 * concurrent requests can share the instance.
 */
using System;
using System.Net.Sockets;
using System.Collections;

namespace ZenreLor.ServletExec
{
    public class Instance
    {
        private string addr;
        private int port;
        private ArrayList connections;

        private int poolIncrement;
        private int poolMaxIdle;

        public Instance(int poolIncrement, int poolMaxIdle)
        {
            this.poolIncrement = poolIncrement;
            this.poolMaxIdle = poolMaxIdle;
            connections = new ArrayList();
        }

        public string getAddress()
        {
            return addr;
        }

        public int getPort()
        {
            return port;
        }

        public int getPoolIncrement()
        {
            return poolIncrement;
        }

        private bool isValid(Connection con)
        {
            return con.isValid();
        }

        /// <summary>
        /// Example: with poolIncrement 5 and an empty pool, five sockets are opened; four go into
        /// the pool and the fifth is returned. A SocketException from TcpClient propagates, and
        /// sockets already opened in the loop stay pooled.
        /// </summary>
        public Connection getNextConnection()
        {
            Connection connection = null;
            lock (connections)
            {
                while (connections.Count > 0)
                {
                    connection = (Connection)connections[0];
                    connections.RemoveAt(0);
                    if (!isValid(connection))
                    {
                        Logger.Info("Unable to connect to ServletExec to test a pooled socket");
                        connection.disconnect();
                        connection = null;
                    }
                    else
                        return connection;
                }

                for (int i = 0; i < poolIncrement; i++)
                {
                    connection = new Connection(this, new TcpClient(addr, port));
                    if (i + 1 < poolIncrement)
                        connections.Add(connection);
                }
                return connection;
            }
        }

        public void freeConnection(Connection connection)
        {
            lock (connections)
            {
                // A connection returned to a full pool is closed instead of kept.
                if (connections.Count >= poolMaxIdle)
                {
                    connection.disconnect();
                    return;
                }

                connections.Add(connection);
            }
        }

        public void setAddress(String s)
        {
            addr = s;
        }

        public void setPort(int i)
        {
            port = i;
        }

        public void setPoolIncrement(int i)
        {
            poolIncrement = i;
        }

        public void setPoolMaxIdle(int i)
        {
            poolMaxIdle = i;
        }
    }
}
