/*
 * Estimates the offset between the local clock and the server clock. StartSync resets the state.
 * After that, each Tick sends a time request stamped with local time once the send interval has
 * passed. Received turns each reply into a round-trip time and an offset, and keeps the offset
 * from the reply with the lowest round trip. After the configured number of replies it stops,
 * stores that offset for ServerTime and reports the best round trip to the client.
 */
namespace Drasario.Libraries.RealTimeNetwork
{
   using Drasario.Common;

   internal class TimeSyncManager : IDeletable
   {
      private RealTimeClient _realTimeClient            = null;
      private ulong          _latestSendTime            = 0;
      private bool           _synchronizing             = false;
      private ulong          _timeDelta                 = 0;
      private int            _numberOfAttempts          = 0;
      private ulong          _lowestRtt                 = 0;
      private ulong          _lowestRttDelta            = 0;
      private object         _receiveLock               = new object();

      public ulong     ServerTime => (_realTimeClient.InternalTimeMs + _timeDelta);

      public TimeSyncManager(RealTimeClient realTimeClient)
      {
         this._realTimeClient = realTimeClient;
      }

      public void StartSync()
      {
         this._latestSendTime     = this._realTimeClient.InternalTimeMs;
         this._synchronizing      = true;
         this._numberOfAttempts   = 0;
         // MaxValue makes the first reply always count as the lowest round trip.
         this._lowestRtt          = ulong.MaxValue;
         this._lowestRttDelta     = ulong.MaxValue;
      }

      public void Tick()
      {
         if (!this._synchronizing)
            return;

         // The elapsed time must exceed the interval, not just equal it, before another request is
         // sent.
         if ((this._realTimeClient.InternalTimeMs - this._latestSendTime) <= this._realTimeClient.Configuration.TimeSyncSendIntervalMs)
            return;

         ulong localTime = this._realTimeClient.InternalTimeMs;
         this._latestSendTime = localTime;
         this._realTimeClient.SendUnreliable(new ServerTimeOutMessage(localTime));
      }

      public void Received(ServerTimeInMessage message)
      {
         if (!this._synchronizing)
            return;

         ulong localReceiveTime = this._realTimeClient.InternalTimeMs;
         // The full round trip comes from the local send time echoed back in the reply.
         ulong ReturnLatency    = (localReceiveTime - message.LocalCreationTime);
         // Assumes the server stamped its time halfway through the trip. For example, sent at
         // 1000, received at 1040, server time 5020: round trip 40, offset 5020 + 20 - 1040 =
         // 4000.
         ulong TimeDelta        = (message.ServerTime + (ReturnLatency / 2) - localReceiveTime);

         lock (this._receiveLock)
         {
            // Checked again under the lock so replies that arrive after sync has finished do not
            // change the result.
            if (!this._synchronizing)
               return;

            this._numberOfAttempts += 1;

            if (ReturnLatency < this._lowestRtt)
            {
               this._lowestRtt         = ReturnLatency;
               this._lowestRttDelta    = TimeDelta;
            }

            if (this._numberOfAttempts >= this._realTimeClient.Configuration.TimeSyncMaxNumberOfAttempts)
            {
               this._synchronizing     = false;
               this._timeDelta         = this._lowestRttDelta;
               this._realTimeClient.TimeSynchronized(this._lowestRtt);
            }
         }
      }

      public void Delete()
      {
         this._realTimeClient = null;
      }
   }
}
