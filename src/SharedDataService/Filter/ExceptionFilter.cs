/*
 * Turns any unhandled action exception into a 500 response that carries only a generic message,
 * after logging the innermost exception.
 */
using Peltara.Client.SharedDataService.Models;
using Peltara.Framework;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using System;

namespace Peltara.Client.SharedDataService.Filter {
    public class ExceptionFilter : IExceptionFilter {
        public void OnException (ExceptionContext context) {
            // GetBaseException unwraps wrapper exceptions down to the root cause.
            Log.Exc (context.Exception.GetBaseException ());
            Error error = new Error { Message = "A server error occurred." };
            context.Result = new ObjectResult (error) { StatusCode = 500 };
        }
    }
}
