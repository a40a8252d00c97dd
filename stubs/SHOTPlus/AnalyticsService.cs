// Stand-in for SHOTPlus.Services.AnalyticsService, the host program's usage-analytics service
// (outside code that is not rebuilt here). The library only tells it which forms are shown; this
// stand-in records nothing and sends nothing.
using System.Windows.Forms;

namespace SHOTPlus.Services
{
    public class AnalyticsService
    {
        public static AnalyticsService Instance { get; } = new AnalyticsService();

        public void TrackFormView(Form form)
        {
        }
    }
}
