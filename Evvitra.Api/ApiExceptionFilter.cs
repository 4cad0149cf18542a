/*
 * Turns exceptions thrown by controller actions into a JSON ApiResponse error envelope, with the
 * HTTP status picked from the exception type. Exception types it does not recognize are left
 * unhandled, so they keep propagating. Program registers it as a global MVC filter, so it covers
 * both the API controllers and the Razor platform controller.
 */
using FluentValidation;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Evvitra.Data.Models.Responses;

namespace Evvitra.Api;

/// <summary>Traduce una sola vez las excepciones de los servicios a códigos HTTP con el sobre ApiResponse.</summary>
public sealed class ApiExceptionFilter : IExceptionFilter
{
    public void OnException(ExceptionContext context)
    {
        // Arms are tried in order and the first matching type wins, so subclasses such as
        // ArgumentNullException land in the 400 arm and ObjectDisposedException in the 409 arm.
        var (status, errors) = context.Exception switch
        {
            ValidationException validation => (400, validation.Errors.Select(error => error.ErrorMessage).ToList()),
            ArgumentException => (400, []),
            UnauthorizedAccessException => (context.HttpContext.User.Identity?.IsAuthenticated == true ? 403 : 401, []),
            KeyNotFoundException => (404, []),
            InvalidOperationException => (409, []),
            _ => (0, new List<string>()),
        };
        if (status == 0)
        {
            return;
        }

        context.Result = new ObjectResult(new ApiResponse<object>
        {
            Success = false,
            Message = context.Exception.Message,
            Errors = errors,
        }) { StatusCode = status };
        // Marking the exception handled after setting Result stops it from propagating further.
        context.ExceptionHandled = true;
    }
}
