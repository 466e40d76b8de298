using System;
using System.Threading.Tasks;

namespace AlneVia.Services.Interfaces
{
    /// <summary>
    /// Interface for internet connectivity checking and monitoring
    /// </summary>
    public interface IInternetConnectivityService : IDisposable
    {
        /// <summary>
        /// Gets a value indicating whether the device is currently connected to the internet
        /// </summary>
        bool IsConnected { get; }
        
        /// <summary>
        /// Manually checks internet connectivity
        /// </summary>
        /// <returns>True if connected to the internet, false otherwise</returns>
        Task<bool> CheckConnectivityAsync();
        
        /// <summary>
        /// Event that is raised when the connectivity status changes
        /// </summary>
        event EventHandler<bool> ConnectivityChanged;
        
        /// <summary>
        /// Starts monitoring internet connectivity
        /// </summary>
        void StartMonitoring();
        
        /// <summary>
        /// Stops monitoring internet connectivity
        /// </summary>
        void StopMonitoring();
    }
}
