namespace OtpNet
{
    using System.Collections.Generic;

    /// <summary>
    /// Represents a verification window that can be passed to a verify method
    /// to adjust the verification window.
    /// </summary>
    public class VerificationWindow
    {
        /// <summary>
        /// Represents the RFC-specified network delay window, with one previous and one future step allowed.
        /// </summary>
        public static readonly VerificationWindow RfcSpecifiedNetworkDelay = new VerificationWindow(previous: 1, future: 1);

        /// <summary>
        /// Readonly, so the shared static window above cannot be changed by any caller.
        /// </summary>
        readonly int _previous;
        readonly int _future;
        /// <summary>
        /// Initializes a new instance of the <see cref="VerificationWindow"/> class.
        /// </summary>
        /// <param name="previous">Defines how many previous OTPs to check.</param>
        /// <param name="future">Defines how many future OTPs to check.</param>
        public VerificationWindow(int previous = 0, int future = 0)
        {
            _previous = previous;
            _future = future;
        }

        /// <summary>
        /// Calculates the OTP candidates when verifying. This will return
        /// a number of OTPs based on the verification window passed in the constructor.
        /// </summary>
        /// <param name="initialFrame">timestep to calculate. Could represent now, or a verification at time X.</param>
        /// <returns>Ordered enumeration of validation candidates, where the order is current time, past time, and then future time.</returns>
        public IEnumerable<long> ValidationCandidates(long initialFrame)
        {
            // yield the initial frame - it is the first one that should be used, since there is no
            // time drift.
            yield return initialFrame;
            // Past frames stop at zero: from frame 1 with previous 3 only 1 and 0 are returned. A
            // previous or future of zero or less adds nothing.
            for (int i = 1; i <= _previous; i++)
            {
                var frame = initialFrame - i;
                if (frame < 0)
                {
                    break;
                }

                yield return frame;
            }

            // With previous 1 and future 1, frame 100 yields 100, 99, 101. Future frames have no
            // upper bound check.
            for (int i = 1; i <= _future; i++)
            {
                yield return initialFrame + i;
            }
        }
    }
}
