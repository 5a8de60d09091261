namespace Intel.My.Util
{
    /// <summary>
    /// Helper methods for operations specific to the HRESULT COM error type.
    /// </summary>
    public class HResult
    {
        private const string HRSUCCESSFUL = "succeeded";
        private const string HRFAILED = "failed";

        /// <summary>
        /// Determines whether an HRESULT value succeeded or failed by checking the severity bit
        /// </summary>
        /// <param name="HResInt">The HRESULT value to be checked expressed as an integer.</param>
        /// <returns>Returns true if the severity bit is not set (success indicator) and returns false otherwise.</returns>
        public static bool Succeeded(int HResInt)
        {
            //
            // success = (HResInt >= 0)
            //

            if (HResInt >= 0)
                return true;
            return false;
        }

        public static bool Failed(int HResInt)
        {
            //
            // failure = (HResInt < 0)
            //

            if (HResInt < 0)
                return true;
            return false;
        }

        /// <summary>
        /// This reduces the code to "succeeded" or "failed" only. The facility and code fields are
        /// not reported.
        /// </summary>
        public static string ToString(int HResInt)
        {
            if (HResInt >= 0)
                return HRSUCCESSFUL;
            else
                return HRFAILED;
        }

    }
}
