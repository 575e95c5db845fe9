/*
 * Classifies a bench reply from its response code, the time it was received and the current time,
 * plus a squared distance for two of the tests. Each test needs a non-negative receive time that
 * is not later than now. Each test also has its own age window: Accepted allows 1.5 seconds,
 * Refused and Ghost allow 3, and Menu allows 6.
 */
namespace Architect
{
    internal static class BenchQueryRule
    {
        /// <summary>
        /// Compared against a squared distance, so it admits distances under 0.5.
        /// </summary>
        internal const float Slack = 0.25f;

        internal static bool Accepted(int response, float now, float received, float squaredDistance)
        {
            float age = now - received;
            // Example: received 10 and now 11.2 give age 1.2, which is inside the window; at now
            // 11.6 the reply is too old to count as accepted.
            return response == 1 && received >= 0 && age >= 0 && age < 1.5f && squaredDistance >= 0 && squaredDistance < Slack;
        }

        internal static bool Refused(int response, float now, float received, float squaredDistance)
        {
            float age = now - received;
            return response == 0 && received >= 0 && age >= 0 && age < 3f && squaredDistance >= 0 && squaredDistance < Slack;
        }

        internal static bool Ghost(int response, float now, float received)
        {
            float age = now - received;
            return response == 1 && received >= 0 && age >= 0 && age < 3f;
        }

        internal static bool Menu(int response, float now, float received)
        {
            float age = now - received;
            return response == 1 && received >= 0 && age >= 0 && age < 6f;
        }
    }
}
