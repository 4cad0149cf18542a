/*
 * Base for the JSON API controllers: Envelope wraps any result in an ApiResponse with Success =
 * true, and Done() does the same for actions that return no data.
 */
using Microsoft.AspNetCore.Mvc;
using Evvitra.Data.Models.Responses;

namespace Evvitra.Api.Controllers;

[ApiController]
public abstract class ApiControllerBase : ControllerBase
{
    protected static ApiResponse<T> Envelope<T>(T data) => new() { Success = true, Data = data };

    protected static ApiResponse<bool> Done() => Envelope(true);
}
