/*
 * Connects the server to Pub/Sub commands. Listen creates or reuses a subscription named after the
 * topic and this server id, and records its id in Global.subscriptionIds. It then starts a
 * subscriber that hands each message's UTF-8 text to Global.monitor.RunCommand. RemoveSubscription
 * later deletes every recorded subscription and empties that list. Both build their clients with
 * emulator detection, so they target an emulator whenever one is configured.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Google.Cloud.PubSub.V1;
using Grpc.Core;
using Grpc.Auth;
using Google.Protobuf;

namespace alneVan {

  public class ClsChannel {

    public async Task Listen(string topic) {
      string subid=topic+"-server-"+Global.auth.serverId;

      SubscriptionName sname=null;
      Global.AddInfo("Wait to listen channel "+subid);
      try {
        var subscriber=await new SubscriberServiceApiClientBuilder{EmulatorDetection=Google.Api.Gax.EmulatorDetection.EmulatorOrProduction}.BuildAsync();

        TopicName topicName=TopicName.FromProjectTopic(Global.projectId,topic);
        sname=new SubscriptionName(Global.projectId,subid);
        // The ack deadline is 10 seconds. Any RpcException from this block is logged as an
        // existing subscription, and the subscription named by sname is used below.
        await subscriber.CreateSubscriptionAsync(sname,topicName,pushConfig:null,ackDeadlineSeconds:10);
      } catch(Grpc.Core.RpcException e) {
        Global.AddInfo($"Subscription {subid} existed. Exception: {e.StatusCode}");
        Global.AddInfo($"*** WARNING: overwrite the existed Subscription {subid}. ***");
      }
      
      var sc=await new SubscriberClientBuilder{SubscriptionName=sname,EmulatorDetection=Google.Api.Gax.EmulatorDetection.EmulatorOrProduction}.BuildAsync();
      Global.AddInfo("Listen to "+subid);
      Global.subscriptionIds.Add(subid);

      // The handler waits for RunCommand to finish before it replies. Listen returns without
      // awaiting the start task, so the subscriber keeps pulling messages after Listen has
      // returned.
      var startTask=sc.StartAsync((PubsubMessage message,CancellationToken cancel) => {
        var mstr=System.Text.Encoding.UTF8.GetString(message.Data.ToArray());
        try {
          Global.monitor.RunCommand(mstr).Wait();
        } catch(Exception e) {
          Global.AddInfo("Command "+mstr+" failed. Exception: "+e.Message);
        }
        // Every message is acked, also a failed one, so the service does not deliver it again.
        return Task.FromResult(SubscriberClient.Reply.Ack);
      });
      return;
    }


    internal async Task RemoveSubscription() {
      try {
        var tasks=new List<Task>();
        var slist=Global.subscriptionIds;
        // Walks the list backwards so RemoveAt keeps the remaining indexes valid. Each entry is
        // removed as its delete starts, and the deletes run concurrently until WhenAll. A failure
        // is logged, not rethrown.
        for(int i=slist.Count-1;i>=0;i--) {
          var subId=slist[i];
          if(!string.IsNullOrEmpty(subId)) {
            Global.AddInfo("Wait to remove channel "+subId);
            var subscriberService=new SubscriberServiceApiClientBuilder{EmulatorDetection=Google.Api.Gax.EmulatorDetection.EmulatorOrProduction}.Build();
            var subscriptionName=new SubscriptionName(Global.projectId,subId);
            tasks.Add(subscriberService.DeleteSubscriptionAsync(subscriptionName));
          }
          slist.RemoveAt(i);
        }
        await Task.WhenAll(tasks.ToArray());
      } catch(Exception e) {
        Global.AddInfo("Exception: " + e.Message);
      }
    }

  }
}
