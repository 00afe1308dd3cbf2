using System;

namespace Rain.Data
{
    /// <summary>
    /// A queued outgoing message.
    /// </summary>
    public class MessageOut
    {
        public MessageOut(object msg)
        {
            Msg = msg;
            TimeStamp = DateTime.Now;
        }

        /// <summary>What goes on the wire, as JSON.</summary>
        public object Msg { get; }

        public DateTime TimeStamp { get; }

        /// <summary>0 when queued, 1 once the server confirmed it.</summary>
        public int Status { get; set; }
    }

    public static class MessageStatus
    {
        /// <summary>
        /// index is the message's 1-based place in the send queue. The server's receipt
        /// {"op":"return","messageid":N} counts the messages it received the same way, so the
        /// message itself carries no number.
        /// </summary>
        public static MessageOut CreateMessage(object cmd, int index)
        {
            return new MessageOut(cmd);
        }

        public static void ChangeStatus(MessageOut msg, int status)
        {
            msg.Status = status;
        }
    }
}
