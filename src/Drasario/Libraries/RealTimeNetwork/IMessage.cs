/*
 * Declares the message contracts: each message has a type byte, and outgoing ones can serialize
 * themselves.
 */
namespace Drasario.Libraries.RealTimeNetwork
{
   internal interface IMessage
   {
      byte Type 
      {
         get;
      }
   }

   internal interface OutMessage : IMessage
   {
      byte[] Serialize();
   }
}
