/*
 * A and R implicitly take 0 and 1, while TopicActive and TopicRemoved are fixed at 2 and 3.
 */
namespace EvteNex.DiffusionCore.Messaging.Enums
{
    public enum TopicStatus
    {
        A,
        R,
        TopicActive = 2,
        TopicRemoved = 3
    }
}
