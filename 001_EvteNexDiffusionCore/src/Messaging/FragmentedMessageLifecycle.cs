using System;
using System.Xml.Serialization;

namespace EvteNex.DiffusionCore.Messaging
{
    /// <summary>
    /// Describes the defaults to set for a fragmented message.
    /// </summary>
    [Serializable]
    [Obsolete("This type will be removed in future versions. There is no replacement available.", false)]
    public class FragmentedMessageLifecycle
    {
        /// <summary>
        /// Gets or sets the delay between each fragmented part.
        /// </summary>
        /// <value>The sending delay.</value>
        public int SendingDelay
        {
            get; set;
        }

        /// <summary>
        /// Gets or sets the bump time.
        /// </summary>
        /// <value>The priority.</value>
        public long PriorityBumpTime
        {
            get; set;
        }

        /// <summary>
        /// Gets or sets the maximum age of a message.
        /// </summary>
        /// <value>The maximum age.</value>
        public long MaximumAge
        {
            get; set;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="FragmentedMessageLifecycle"/> class.
        /// </summary>
        /// <param name="sendingDelay">The sending delay.</param>
        public FragmentedMessageLifecycle(int sendingDelay)
        {
            this.SendingDelay = sendingDelay;
            // long.MaxValue leaves age unbounded when no maximum age is given.
            this.MaximumAge = long.MaxValue;
            // long.MaxValue leaves the priority bump disabled in effect when no bump time is
            // given.
            this.PriorityBumpTime = long.MaxValue;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="FragmentedMessageLifecycle"/> class.
        /// </summary>
        /// <param name="sendingDelay">The sending delay.</param>
        /// <param name="maximumAge">The maximum age.</param>
        public FragmentedMessageLifecycle(int sendingDelay, long maximumAge)
        {
            this.SendingDelay = sendingDelay;
            this.MaximumAge = maximumAge;
            // Only the bump time defaults here; the age is taken from the caller.
            this.PriorityBumpTime = long.MaxValue;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="FragmentedMessageLifecycle"/> class.
        /// </summary>
        /// <param name="sendingDelay">The sending delay.</param>
        /// <param name="maximumAge">The maximum age.</param>
        /// <param name="priorityBumpTime">The priority bump time.</param>
        public FragmentedMessageLifecycle(int sendingDelay, long maximumAge, long priorityBumpTime)
        {
            this.SendingDelay = sendingDelay;
            this.MaximumAge = maximumAge;
            // All three values are taken as given, with no range checks, so negatives are stored
            // unchanged.
            this.PriorityBumpTime = priorityBumpTime;
        }
    }
}
