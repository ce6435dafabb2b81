/*
 * Closes a WCF communication object, falls back to Abort if Close throws, and swallows any Abort
 * failure too.
 */
using System.ServiceModel;

namespace NetExamClient;

static class Extensions
{
    public static void CloseSafe(this ICommunicationObject comm)
    {
        try
        {
            comm.Close();
        }
        catch
        {
            try
            {
                comm.Abort();
            }
            catch
            {
            }
        }
    }
}
