using System;
using System.Net.Http;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using OnPremUtils;

namespace BraleTro.Loggers
{
    public class ServerLogger : ILogger
    {
        private readonly OnPremApi onPremApi = new OnPremApi("onprem-api.config", SkyperConfig.OnpremApiAclToken, SkyperConfig.OrgID, ExtensionData.UserUriHash);
        private readonly object lockObject = new object();
        public void Error(string message)
        {
            lock (lockObject)
            {
                message = HideEmailsInMessage(message);
                onPremApi.__fs_write("error.txt", message, string.Empty, null);
            }
        }
        public void Message(string message)
        {
            lock(lockObject)
            {
                message = HideEmailsInMessage(message);
                onPremApi.__fs_write("info.txt", message, string.Empty, null);
            }
        }
        private string HideEmailsInMessage(string message)
        {
            var expression = @"[\w!#$%&'*+/=?`{|}~^.-]+@"; //masking emails that are currently in the logs
            return Regex.Replace(message, expression, "xxxx");
        }
    }
}
