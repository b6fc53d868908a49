/*
 * Answers GET on the products route with a fixed price of 9.5, formatted by the injected
 * IPriceFormatter.
 */
using Microsoft.AspNetCore.Mvc;

namespace WebShop;

[ApiController]
[Route("products")]
public sealed class ProductsController : ControllerBase
{
    private readonly IPriceFormatter _formatter;

    public ProductsController(IPriceFormatter formatter) => _formatter = formatter;

    [HttpGet]
    public string Get() => _formatter.Format(9.5m);
}
