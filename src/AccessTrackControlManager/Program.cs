/*
 * Runs the access control manager as a Windows Forms application on the configured TCP port, with
 * a timer that polls its jobs until the message loop ends; then it stops the timer and cleans up
 * the manager.
 */
using System;
using System.Configuration;
using System.Windows.Forms;
using AccessLogic;

namespace AccessTrackControlManager
{
    static class Program
    {
        /// <summary>
        /// Starting at MinValue makes the daily jobs run on the first tick after launch.
        /// </summary>
        private static DateTime _lastDailyTasks = DateTime.MinValue;

        [STAThread]
        static void Main()
        {
            log4net.Config.XmlConfigurator.Configure();
            AccessUtils.AccessUtils.Log.Info("AccessTrackControlManager a iniciar");

            AccessTrack acTrack = new AccessTrack();
            AccessControlManager acm = new AccessControlManager(Convert.ToInt32(ConfigurationManager.AppSettings["tcpPort"]), acTrack);

            Timer checkTimer = new Timer();
            // Configured in seconds, so 30 becomes 30000 milliseconds.
            checkTimer.Interval = Convert.ToInt32(ConfigurationManager.AppSettings["checkInterval"]) * 1000;
            checkTimer.Tick += delegate { CheckTick(acm); };
            checkTimer.Enabled = true;

            Application.Run(acm);
            // Stopped before cleanup so no tick runs against a closed manager.
            checkTimer.Enabled = false;
            acm.CloseAndClean();
        }

        // The polled jobs; the daily ones on the first tick of each new day.
        private static void CheckTick(AccessControlManager acm)
        {
            try
            {
                acm.CheckCommands();
                acm.CheckGrant();
                acm.DeleteUsersFromDevices();
                acm.CheckAccessZoneCapacity();
                acm.CheckDevices();
                if (_lastDailyTasks.Date != DateTime.Today)
                {
                    // The date is set before the daily jobs run, so if one throws, they are not
                    // retried until the next day.
                    _lastDailyTasks = DateTime.Today;
                    acm.CleanDailyVisitorsTickets();
                    acm.SyncPOSUsers();
                }
            }
            catch (Exception ex)
            {
                // An exception skips the remaining jobs for this tick, but the timer keeps
                // ticking.
                AccessUtils.AccessUtils.Log.Error("CheckTick: " + ex.Message, ex);
            }
        }
    }
}
