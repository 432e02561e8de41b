/*
 * Writes one audit log line before each action of a ControllerBase-derived controller, giving the
 * remote IP, HTTP method, path and query string. Nothing runs after the action.
 */
using Peltara.Framework;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Controllers;
using Microsoft.AspNetCore.Mvc.Filters;

namespace Peltara.Client.SharedDataService.Filter {
    public class AutoLogActionFilter : IActionFilter {
        public void OnActionExecuted (ActionExecutedContext context) {
        }

        public void OnActionExecuting (ActionExecutingContext context) {
            if (context.Controller is ControllerBase controller) {
                // Null when unavailable, in which case it prints as empty in the log line.
                var remoteIp = context.HttpContext?.Connection?.RemoteIpAddress;
                Log.LogWrapper (LogLevel.Audit, $"{remoteIp} {controller.Request.Method} {controller.Request.Path}{controller.Request.QueryString}");
            }
        }
    }
}
