/*
 * Reads and changes the state of the Windows service named by AppConstants.ServiceName through
 * ServiceController. Start and Stop first take a GetStatus snapshot. They act only when the
 * service is not already in, or moving to, the target state, then wait up to 30 seconds and take a
 * fresh snapshot. On any exception they return the earlier snapshot with the error message
 * attached. Each call opens and disposes its own controller, so no state is kept between calls.
 */
using System.ServiceProcess;

namespace SOLRETOR.SLC.Client.UI.Services;

/// <summary>
/// Windows Service durumunu izleyen ve başlat/durdur komutları gönderen servis.
/// Servis adı AppConstants.ServiceName = "SOLRETOR.SLC.Client".
/// </summary>
public class WindowsServiceManager
{
    /// <summary>
    /// Servisin mevcut durumunu okur.
    /// </summary>
    public Models.ServiceInfo GetStatus()
    {
        var info = new Models.ServiceInfo { Name = AppConstants.ServiceName };

        try
        {
            // Reading Status throws InvalidOperationException when no service with this name
            // exists; that case is reported as "NotInstalled".
            using var sc = new ServiceController(AppConstants.ServiceName);
            info.Status = sc.Status.ToString(); // Örn: Running, Stopped, StartPending
            info.IsRunning = sc.Status == ServiceControllerStatus.Running;
        }
        catch (System.InvalidOperationException)
        {
            // Servis sistemde yok (kurulu değil)
            info.Status = "NotInstalled";
            info.ErrorMessage = "Servis sistemde yuklu degil.";
        }
        catch (Exception ex)
        {
            info.Status = "Unknown";
            info.ErrorMessage = ex.Message;
        }

        return info;
    }

    /// <summary>
    /// Servisi başlatır. Zaten çalışıyorsa önceki durumu döner.
    /// </summary>
    public Models.ServiceInfo Start()
    {
        var before = GetStatus();

        try
        {
            using var sc = new ServiceController(AppConstants.ServiceName);

            // A service that is already running or starting is left alone, and the snapshot taken
            // before the call is returned.
            if (sc.Status != ServiceControllerStatus.Running &&
                sc.Status != ServiceControllerStatus.StartPending)
            {
                sc.Start();
                // WaitForStatus throws a timeout exception if the service is not Running within 30
                // seconds. The catch then returns the pre-call snapshot, because the refresh below
                // never ran.
                sc.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(30));
                before = GetStatus();
            }
        }
        catch (Exception ex)
        {
            // The returned info still describes the state from before the attempt, with only
            // ErrorMessage added.
            before.ErrorMessage = ex.Message;
            return before;
        }

        return before;
    }

    /// <summary>
    /// Servisi durdurur. Zaten durmuşsa önceki durumu döner.
    /// </summary>
    public Models.ServiceInfo Stop()
    {
        var before = GetStatus();

        try
        {
            using var sc = new ServiceController(AppConstants.ServiceName);

            // When CanStop is false, the stop is skipped without setting an error, so the caller
            // gets the unchanged status.
            if (sc.CanStop &&
                sc.Status != ServiceControllerStatus.Stopped &&
                sc.Status != ServiceControllerStatus.StopPending)
            {
                sc.Stop();
                sc.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30));
                before = GetStatus();
            }
        }
        catch (Exception ex)
        {
            before.ErrorMessage = ex.Message;
            return before;
        }

        return before;
    }
}
