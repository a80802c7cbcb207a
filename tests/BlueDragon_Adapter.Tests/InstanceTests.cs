/*
 * Builds connection pools from property text through WebAdapterPropertiesTests.read and points
 * them at a loopback listener, then counts the sockets the pool opens by accepting whatever is
 * queued at that listener. The first test asserts that one getNextConnection call opens
 * pool-increment sockets at once, that freeing beyond pool-max-idle closes the extra socket, and
 * that freed connections are handed out again in the order they were freed. The second test
 * asserts that pooled sockets whose peer has closed are dropped and replaced by a fresh batch.
 */
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Collections;
using Xunit;

namespace ZenreLor.ServletExec.Tests
{
    /// <summary>
    /// Pools built as the handler gets them, from properties, against a listener on this machine.
    /// </summary>
    [Collection("WebAdapterProperties")]
    public class InstanceTests
    {
        private TcpListener listener;
        private ArrayList accepted = new ArrayList();

        public InstanceTests()
        {
            // Port 0 lets the system choose a free port, which pool reads back from LocalEndpoint.
            listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
        }

        private Instance pool(int increment, int maxIdle)
        {
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            return WebAdapterPropertiesTests.read(
                "servletexec.pool.instances=127.0.0.1:" + port + "\n" +
                "servletexec.pool.pool-increment=" + increment + "\n" +
                "servletexec.pool.pool-max-idle=" + maxIdle + "\n").getInstance(0);
        }

        // Accepts what waits at the listener; returns how many sockets were opened so far.
        private int opened()
        {
            // The pool's sockets finish connecting before they are accepted, so Pending counts
            // them without a blocking Accept.
            while (listener.Pending())
                accepted.Add(listener.AcceptTcpClient());
            return accepted.Count;
        }

        [Fact]
        public void opensPoolIncrementSocketsAndKeepsAtMostPoolMaxIdle()
        {
            Instance inst = pool(3, 2);

            Connection c1 = inst.getNextConnection();
            // With an increment of 3, the first request opens all 3 sockets at once.
            Assert.Equal(3, opened());
            Connection c2 = inst.getNextConnection();
            Connection c3 = inst.getNextConnection();
            Assert.Equal(3, opened());
            Assert.NotSame(c1, c2);
            Assert.NotSame(c2, c3);
            Assert.NotSame(c1, c3);

            c1.free();
            c2.free();
            c3.free();
            // Max idle is 2, so the third connection freed is closed instead of kept.
            Assert.False(c3.getClient().Connected);

            Assert.Same(c1, inst.getNextConnection());
            Assert.Same(c2, inst.getNextConnection());
            // With the two idle connections taken, the pool opens another increment: 3 + 3 = 6
            // sockets.
            inst.getNextConnection();
            Assert.Equal(6, opened());
            listener.Stop();
        }

        [Fact]
        public void dropsPooledSocketWhosePeerClosed()
        {
            Instance inst = pool(2, 10);

            Connection c1 = inst.getNextConnection();
            Assert.Equal(2, opened());
            foreach (TcpClient peer in accepted)
                peer.Close();
            // Gives the peers' close time to reach the pooled sockets before the next request
            // checks them.
            Thread.Sleep(200);

            Connection c2 = inst.getNextConnection();
            Assert.NotNull(c2);
            Assert.NotSame(c1, c2);
            // Both pooled sockets are dead, so a new increment of 2 is opened: 2 + 2 = 4.
            Assert.Equal(4, opened());
            listener.Stop();
        }
    }
}
