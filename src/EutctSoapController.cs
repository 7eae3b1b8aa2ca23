/*
 * Exposes POST api/eutct/{methodName}. It hands the method name, the optional JSON body as named
 * arguments and the request's cancellation token to the injected gateway, and returns the
 * gateway's result as 200 OK.
 */
using Microsoft.AspNetCore.Mvc;
using CaldaTra.Server;

[ApiController]
[Route("api/eutct")]
public class EutctSoapController : ControllerBase
{
    private readonly IEutctSoapGateway _gateway;

    public EutctSoapController(IEutctSoapGateway gateway)
    {
        _gateway = gateway;
    }

    [HttpPost("{methodName}")]
    public async Task<IActionResult> Invoke(
        string methodName,
        [FromBody] Dictionary<string, object?>? args,
        CancellationToken cancellationToken)
    {
        // Argument errors, including derived types such as ArgumentNullException, and
        // NotSupportedException become 400 with their message; any other exception propagates.
        try
        {
            var result = await _gateway.InvokeAsync(methodName, args, cancellationToken);
            return Ok(result);
        }
        catch (ArgumentException ex)
        {
            return BadRequest(ex.Message);
        }
        catch (NotSupportedException ex)
        {
            return BadRequest(ex.Message);
        }
    }
}
