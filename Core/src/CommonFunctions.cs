using System;

namespace Core
{
    /// <summary>
    /// This static class is a container for the functions using each assembly in the solution.
    /// </summary>
    public static class CommonFunctions
    {
        /// <summary>
        /// This function helps in calculating the expiried date of a chat.
        /// </summary>
        /// <param name="StartDate">Date of start the chat.</param>
        /// <returns>returns the date the chat will be expiried.</returns>
        public static DateTime GetDateExpiried(DateTime StartDate)
        {
            // AddDays(1) keeps the Kind of StartDate and throws when the result passes
            // DateTime.MaxValue.
            return StartDate.AddDays(1);
        }

        /// <summary>
        /// This function calculates whether the chat ended or not.
        /// </summary>
        /// <param name="chatDateTime">Date of chat</param>
        /// <returns>returns whether the chat ended or not.</returns>
        public static bool IsChatEndedByTime(DateTime chatDateTime)
        {
            // Compares against local time, so chatDateTime is expected to be local too. A chat
            // started at 10:00:00 counts as ended only after 10:00:20, and exactly 20 seconds
            // after is still open.
            if (chatDateTime.AddSeconds(20) < DateTime.Now)
                return true;
            return false;
        }
    }
}
