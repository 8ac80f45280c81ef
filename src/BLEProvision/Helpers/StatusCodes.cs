/*
 * Turns the status number of a gateway reply into text: 1 means still in progress, 0 success, -1
 * to -6 name failures, and any other value gives "Unknown status" followed by the number.
 */
namespace BLEProvision.Helpers
{
    public static class StatusCodes
    {
        public static string Lookup(int status)
        {
            switch (status)
            {
                case 1:
                    return "In progress";
                case 0:
                    return "Success";
                case -1:
                    return "Invalid request";
                case -2:
                    return "Timed out";
                case -3:
                    return "Authentication failed";
                case -4:
                    return "Not found";
                case -5:
                    return "No connection";
                case -6:
                    return "Device error";
                default:
                    return "Unknown status " + status;
            }
        }
    }
}
