/*
 * Event delegate type taking the sending object and a Message and returning nothing.
 */
namespace Drasario.Vehicle
{
    public delegate void SyncMultiplayerManagerEvent(object sender, Message message);
}
