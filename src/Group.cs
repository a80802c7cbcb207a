/*
 * Holds a named set of back-end instances and the pool settings they share. The pool setters push
 * each new value into every instance already added, and addInstance creates later instances with
 * the current values.
 */
using System.Collections;

namespace ZenreLor.ServletExec
{
	public class Group
	{
		private	const int DEFAULT_RETRY_TIME = 120;
		private const int DEFAULT_POOL_INCREMENT = 5;
		private	const int DEFAULT_POOL_MAX_IDLE = 10;
		
		private string name;
		private int retryTime;
		private ArrayList instances;
    	private int poolIncrement;
    	private int poolMaxIdle;
    	
		public Group(string name)
		{
			this.name = name;
			retryTime = DEFAULT_RETRY_TIME;
			instances = new ArrayList();
			poolIncrement = DEFAULT_POOL_INCREMENT;
			poolMaxIdle = DEFAULT_POOL_MAX_IDLE;
		}
		
		public string getName()
		{
			return name;
		}
		
		public int getPoolIncrement()
		{
			return poolIncrement;
		}
		
		public int getPoolMaxIdle() 
		{
        	return poolMaxIdle;
    	}

		public ArrayList getInstances()
		{
			return instances;
		}
		
		public Instance getInstance(int i)
		{
			return (Instance)instances[i];
		}
		
		public void setRetryTime(int i)
		{
			retryTime = i;
		}

    	/// <summary>
    	/// Because existing instances are updated here and new ones copy the stored value, the
    	/// order of properties in the config file does not change the outcome.
    	/// </summary>
    	public void setPoolIncrement(int i) 
    	{
        	poolIncrement = i;
        	for (int x = 0; x < instances.Count; x++) 
        	{
            	((Instance)instances[x]).setPoolIncrement(i);
        	}
    	}
    	
    	public void setPoolMaxIdle(int i)
    	{
        	poolMaxIdle = i;
       		for (int x = 0; x < instances.Count; x++)
        	{
            	((Instance)instances[x]).setPoolMaxIdle(i);
        	}
    	}
    	
		public void addInstance(string addr, int port)
		{
        	// The new instance takes the group's current pool settings; its address and port are
        	// set after construction.
        	Instance inst = new Instance(poolIncrement, poolMaxIdle);
            inst.setAddress(addr);
            inst.setPort(port);
            instances.Add(inst);
		}
	}
}
