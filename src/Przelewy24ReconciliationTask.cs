/*
 * Runs as a scheduled task that first confirms the plugin is installed and then asks the payment
 * manager to reconcile Przelewy24 transactions. The install check and the reconciliation sit in
 * separate try blocks, and each catch logs the exception with the same plugin error message. A
 * failure in the check stops the run before reconciliation is attempted.
 */
using System;
using System.Threading.Tasks;
using MelveVo.Plugin.Payments.Przelewy24Payment.Services;
using Nop.Services.Logging;
using Nop.Services.Plugins;
using Nop.Services.ScheduleTasks;

namespace MelveVo.Plugin.Payments.Przelewy24Payment
{
    /// <summary>
    /// Represents a schedule task to reconcile Przelewy24 transactions
    /// </summary>
    public class Przelewy24ReconciliationTask : IScheduleTask
    {
        #region Fields
        private readonly IPluginService _pluginService;
        private readonly IPrzelewy24PaymentManager _przelewy24PaymentManager;
        private readonly ILogger _logger;
        #endregion

        #region Ctor
        public Przelewy24ReconciliationTask(IPluginService pluginService,
            IPrzelewy24PaymentManager przelewy24PaymentManager, ILogger logger)
        {
            _pluginService = pluginService;
            _przelewy24PaymentManager = przelewy24PaymentManager;
            _logger = logger;
        }
        #endregion

        #region Methods

        /// <summary>
        /// Executes a task
        /// </summary>
        public async Task ExecuteAsync()
        {
            try
            {
                //ensure that the plugin is installed
                var pluginDescriptor = await _pluginService.GetPluginDescriptorBySystemNameAsync<IPlugin>(PluginLog.SystemName);
                // A missing descriptor, or one not marked installed, ends the run with nothing
                // logged, so reconciliation never runs without the plugin installed.
                if (pluginDescriptor == null || !pluginDescriptor.Installed)
                {
                    return;
                }
            }
            catch (Exception ex)
            {
                await _logger.ErrorAsync(PluginLog.Przelewy24ErrorMessage, ex);
                // Returning here keeps reconciliation from running when the install state could
                // not be read.
                return;
            }

            try
            {
                //try to reconcile transactions
                await _przelewy24PaymentManager.ReconcileAsync();
            }
            catch (Exception ex)
            {
                await _logger.ErrorAsync(PluginLog.Przelewy24ErrorMessage, ex);
            }
        }
        #endregion
    }
}
