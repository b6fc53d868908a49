/*
 * Declares the example's service interfaces and implementations, each with a different mix of
 * state and dependencies. SystemClock and Greeting hold no mutable state. PriceFormatter keeps
 * only a readonly clock. ShoppingCart keeps a growing item list. OrderService and PriceCache each
 * hold an order repository, and OrderService also holds a cart. Place and Get both return the
 * count of the repository's one fixed order, so each yields 1.
 */
namespace WebShop;

public interface IClock { DateTime Now { get; } }
public interface IPriceFormatter { string Format(decimal price); }
public interface IShoppingCart { void Add(string item); }
public interface IOrderRepository { IReadOnlyList<string> Orders(); }
public interface IOrderService { int Place(); }
public interface IPriceCache { decimal Get(string item); }
public interface IGreeting { string Text { get; } }

public sealed class SystemClock : IClock
{
    public DateTime Now => DateTime.UtcNow;
}

public sealed class PriceFormatter : IPriceFormatter
{
    private readonly IClock _clock;

    public PriceFormatter(IClock clock) => _clock = clock;

    /// <summary>
    /// Writes the price with two decimals, then the clock's current date in the culture's short
    /// date pattern in parentheses; 9.5 becomes 9.50 followed by the date.
    /// </summary>
    public string Format(decimal price) => $"{price:0.00} ({_clock.Now:d})";
}

public sealed class ShoppingCart : IShoppingCart
{
    /// <summary>
    /// This list is the only mutable collection in these types; it makes ShoppingCart stateful, so
    /// its Transient registration gets no promotion.
    /// </summary>
    private readonly List<string> _items = new();

    public void Add(string item) => _items.Add(item);
}

public sealed class OrderRepository : IOrderRepository
{
    public IReadOnlyList<string> Orders() => ["order-1"];
}

public sealed class OrderService : IOrderService
{
    private readonly IOrderRepository _repository;
    private readonly IShoppingCart _cart;

    public OrderService(IOrderRepository repository, IShoppingCart cart)
    {
        _repository = repository;
        _cart = cart;
    }

    public int Place() => _repository.Orders().Count;
}

public sealed class PriceCache : IPriceCache
{
    private readonly IOrderRepository _repository;

    public PriceCache(IOrderRepository repository) => _repository = repository;

    public decimal Get(string item) => _repository.Orders().Count;
}

public sealed class Greeting : IGreeting
{
    public Greeting(string text) => Text = text;

    public string Text { get; }
}
