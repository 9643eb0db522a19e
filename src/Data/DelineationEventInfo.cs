/*
 * Carries one progress message and value raised by DelineationData's Report.
 */
namespace LANNOLOR.MHydro.CatchmentDelineation.Data
{
    // Progress of the preprocessing
    public class DelineationEventInfo
    {
        public string ProgressBar_Message;
        public int ProgressBar_Value;
    }
}
