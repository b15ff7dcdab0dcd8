/*
 * Builds one cache per kind of server list. Each cache gets the service's fetch method as its
 * loader and subscribes to the service's matching list-received event, so a pushed full list
 * replaces its contents. Some kinds also get incremental handlers: a product stock change edits
 * the cached product object in place, while computer and member events give Patch a function that
 * returns a new list with one entry replaced, appended or removed. All wiring happens once in the
 * constructor, and the service's Disconnected event calls InvalidateAll to reset every cache
 * together.
 */
using Rennetor.Shared.Models;

namespace Rennetor.Admin.Services;

/// <summary>
/// Owns the Admin↔Server request/response caches. Followers read .Data
/// on activation and render instantly; the service events refresh or patch
/// the corresponding cache so it stays correct on its own. All caches are
/// invalidated on disconnect.
/// </summary>
public class AdminCacheService
{
    private readonly AdminService _svc;

    public Cached<List<Product>>         Products         { get; }
    public Cached<List<ProductGroup>>    ProductGroups    { get; }
    public Cached<List<UserGroup>>       UserGroups       { get; }
    public Cached<List<OfferPackage>>    OfferPackages    { get; }
    public Cached<List<Computer>>        Computers        { get; }
    public Cached<List<PricingProfile>>  PricingProfiles  { get; }
    public Cached<List<DailyCapRule>>    DailyCapRules    { get; }
    public Cached<List<Employee>>        Employees        { get; }
    public Cached<List<AppCategory>>     AppCategories    { get; }
    public Cached<List<ClientApp>>       Apps             { get; }
    public Cached<List<PaymentMethod>>   PaymentMethods   { get; }
    public Cached<Dictionary<string, string>> Settings      { get; }
    public Cached<List<Member>>              Members          { get; }

    public AdminCacheService(AdminService svc)
    {
        _svc = svc;

        Products = new(_svc.GetProductListAsync);
        _svc.ProductListReceived += Products.SetData;
        // In-process stock patches: update the cached product's stock in place
        // so the cache stays in sync without a full refetch.
        _svc.ProductStockUpdated += (productId, newStock) =>
        {
            // Data is null until a first list arrives, so the null-conditional makes this handler
            // a no-op then; a product id that isn't in the list is ignored as well.
            var cached = Products.Data?.Find(x => x.Id == productId);
            // This edits the shared Product object itself, so any other holder of the same
            // reference sees the new stock without the list being replaced.
            if (cached != null) cached.Stock = newStock;
        };

        ProductGroups = new(_svc.GetProductGroupsAsync);
        _svc.ProductGroupListReceived += ProductGroups.SetData;

        UserGroups = new(_svc.GetUserGroupsAsync);
        _svc.UserGroupListReceived += UserGroups.SetData;

        OfferPackages = new(_svc.GetOfferPackagesAsync);
        _svc.OfferPackageListReceived += OfferPackages.SetData;

        Computers = new(_svc.GetComputerListAsync);
        _svc.ComputerListReceived += Computers.SetData;
        // Computers are matched by Number, not Id: a known number replaces its entry and an
        // unknown one is appended. The list is copied rather than edited, so Patch gets a fresh
        // instance back.
        _svc.ComputerStatusChanged += c => Computers.Patch(list =>
        {
            var l = new List<Computer>(list);
            var i = l.FindIndex(x => x.Number == c.Number);
            if (i >= 0) l[i] = c; else l.Add(c);
            return l;
        });

        PricingProfiles = new(_svc.GetPricingProfilesAsync);
        _svc.PricingProfileListReceived += PricingProfiles.SetData;

        DailyCapRules = new(_svc.GetDailyCapRulesAsync);
        _svc.DailyCapRuleListReceived += DailyCapRules.SetData;

        Employees = new(_svc.GetEmployeesAsync);
        _svc.EmployeeListReceived += Employees.SetData;

        AppCategories = new(_svc.GetAppCategoriesAsync);
        _svc.AppCategoryListReceived += AppCategories.SetData;

        Apps = new(_svc.GetAppsAsync);
        _svc.ClientAppListReceived += Apps.SetData;

        PaymentMethods = new(_svc.GetPaymentMethodsAsync);
        _svc.PaymentMethodListReceived += PaymentMethods.SetData;

        Settings = new(_svc.GetSettingsAsync);
        _svc.SettingsListReceived += Settings.SetData;

        Members = new(_svc.GetMemberListAsync);
        _svc.MemberListReceived += Members.SetData;
        // Upsert by Id: [A(1), B(2)] with an updated B(2) becomes [A(1), B'(2)], and a new C(3)
        // gives [A(1), B(2), C(3)].
        _svc.MemberUpdated += m => Members.Patch(list =>
        {
            var l = new List<Member>(list);
            int i = l.FindIndex(x => x.Id == m.Id);
            if (i >= 0) l[i] = m; else l.Add(m);
            return l;
        });
        // Returns the same list untouched when the Id is already present, so a repeated add event
        // doesn't insert a second copy; otherwise it returns a copy with the member appended.
        _svc.MemberAddedFull += m => Members.Patch(list =>
        {
            if (list.Exists(x => x.Id == m.Id)) return list;
            return new List<Member>(list) { m };
        });
        // RemoveAll drops every entry with that Id; an unknown id just yields a copy with the same
        // contents.
        _svc.MemberDeleted += id => Members.Patch(list =>
        {
            var l = new List<Member>(list);
            l.RemoveAll(x => x.Id == id);
            return l;
        });

        // On disconnect every cache is reset at once, so none keeps data fetched over the lost
        // connection.
        _svc.Disconnected += InvalidateAll;
    }

    /// <summary>
    /// This names each cache property by hand, so a newly added cache must also be listed here or
    /// it would keep its data across reconnects.
    /// </summary>
    public void InvalidateAll()
    {
        Products.Invalidate();
        ProductGroups.Invalidate();
        UserGroups.Invalidate();
        OfferPackages.Invalidate();
        Computers.Invalidate();
        PricingProfiles.Invalidate();
        DailyCapRules.Invalidate();
        Employees.Invalidate();
        AppCategories.Invalidate();
        Apps.Invalidate();
        PaymentMethods.Invalidate();
        Settings.Invalidate();
        Members.Invalidate();
    }
}
