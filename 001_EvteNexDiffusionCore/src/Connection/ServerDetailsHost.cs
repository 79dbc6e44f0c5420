/*
 * Bundles the settings for one candidate server: its details plus the listeners, topics and
 * acknowledgement options that the factory hands to the connector it builds for this host. The
 * constructor sets only the listeners, topics and details; PingListener, AckListener and the ack
 * settings keep their defaults until assigned.
 */
using System.Collections.Generic;
using EvteNex.DiffusionCore.Connection.Interfaces;
using EvteNex.DiffusionCore.Messaging.Ack;
using EvteNex.DiffusionCore.Messaging.Topic;
using EvteNex.DiffusionCore.Connection;

namespace EvteNex.DiffusionCore.Connection 
{
	public class ServerDetailsHost
	{
		public List<IServerConnectionListener>	   ServerListeners 	{ get; set; }
		public IServerPingResponseListener         PingListener   	{ get; set; }
		public IServerAckListener           	   AckListener     	{ get; set; }
		public long                 			   AckTimeout      	{ get; set; }
		public bool           			    	   IsAutoAcknowledging { get; set; }
		public TopicSet       			    	   Topics      		{ get; set; }
		public ServerDetailsImpl 			       ServerDetails   	{ get; set; }
	
		public ServerDetailsHost(
			List<IServerConnectionListener>	    defaultListeners, 
			TopicSet						    topics, 
			ServerDetailsImpl 				    serverDetails)
		{
			ServerListeners 	= defaultListeners;
			Topics 				= topics;

			// HTTP details skip SetHostAndPort; any other details type has it called before being
			// stored.
			if (!(serverDetails is HttpServerDetailsImpl))
		     {
		        serverDetails.SetHostAndPort();
		     }

			ServerDetails = serverDetails;
		}
	}
}
