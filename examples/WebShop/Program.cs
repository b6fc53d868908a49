using WebShop;

var builder = WebApplication.CreateBuilder(args);
var services = builder.Services;

services.AddControllers();

// Error: a Singleton holding a Scoped service.
services.AddSingleton<IPriceCache, PriceCache>();
services.AddScoped<IOrderRepository, OrderRepository>();

// Warning: a Scoped service holding a Transient one.
services.AddScoped<IOrderService, OrderService>();
services.AddTransient<IShoppingCart, ShoppingCart>();

// Two stateless Transients, one taking the other: both can be Singletons.
services.AddTransient<IClock, SystemClock>();
services.AddTransient<IPriceFormatter, PriceFormatter>();

// A factory registration.
services.AddSingleton<IGreeting>(sp => new Greeting("Welcome"));

var app = builder.Build();
app.MapControllers();
app.MapGet("/health", () => "ok");
app.Run();
