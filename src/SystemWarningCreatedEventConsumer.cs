using MelveVo.Plugin.TestData;
using Nop.Services.Events;
using Nop.Web.Areas.Admin.Models.Common;
using System.Threading.Tasks;

namespace MelveVo.Plugin.Payments.Przelewy24Payment
{
    public class SystemWarningCreatedEventConsumer : IConsumer<SystemWarningCreatedEvent>
    {
        private readonly TestDataPlugin _testDataPlugin;

        public SystemWarningCreatedEventConsumer(TestDataPlugin vsn)
        {
            _testDataPlugin = vsn;
        }

        public async Task HandleEventAsync(SystemWarningCreatedEvent eventMessage)
        {
            var message = await _testDataPlugin.GetMessageAboutLicenceAsync();

            // A null or empty message adds no warning.
            if (string.IsNullOrEmpty(message))
                return;

            // DontEncode is set, so the message text is not HTML-encoded when shown.
            eventMessage.SystemWarnings.Add(new SystemWarningModel
            {
                Level = SystemWarningLevel.CopyrightRemovalKey,
                Text = $"{PluginLog.SystemName} - {message}",
                DontEncode = true
            });
        }
    }

}
