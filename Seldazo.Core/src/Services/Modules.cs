using Seldazo.Core.Entities;

namespace Seldazo.Core.Services;

// Which optional modules are turned on for this business. Persisted as "Module*" app settings,
// which default from the company's business type when not yet explicitly set.
public static class Modules
{
    // A module is on unless the operator turned it off — and the default follows the kind of
    // business, because a toy shop must not wade through options its operator will never use.
    // Service firms get the subscriptions, restaurants the recipes. What is off by default is
    // still one click away in Settings.
    private static bool Def(string key, params BusinessType[] on) =>
        AppSettings.GetBool("Module" + key, on.Contains(AppSettings.BusinessType));
    /// <summary>
    /// Stores the text form of the bool under the same "Module" prefix Def reads, so once set, the
    /// explicit choice wins over the business-type default.
    /// </summary>
    private static void Put(string key, bool value) => AppSettings.Set("Module" + key, value.ToString());

    // Recipes — production from a list of components. Most meaningful for restaurants, but
    // usable wherever a sellable good is assembled from components.
    public static bool Recipes
    {
        // On by default only for restaurants; every other business type starts with it off until
        // it is set.
        get => Def("Recipes", BusinessType.Restaurant);
        set => Put("Recipes", value);
    }

    // Loyalty points — customers earn on sales and can redeem them.
    public static bool Loyalty
    {
        // No business types are listed, so this starts off for every business until turned on.
        get => Def("Loyalty");
        set => Put("Loyalty", value);
    }

    // Installment plans — a sale paid off over a schedule of due dates.
    public static bool Installments
    {
        get => Def("Installments");
        set => Put("Installments", value);
    }

    // A recurring bill — a service sold by the period (ISPs, telecoms, hosting (استضافة), SaaS).
    public static bool Subscriptions
    {
        // On by default only for service businesses.
        get => Def("Subscriptions", BusinessType.Services);
        set => Put("Subscriptions", value);
    }

    // The repair counter: an item brought in, diagnosed, repaired.
    public static bool Repairs
    {
        get => Def("Repairs");
        set => Put("Repairs", value);
    }

    // HR — employees and payroll.
    public static bool Hr
    {
        get => Def("Hr");
        set => Put("Hr", value);
    }

    // Fixed assets — what the business owns.
    public static bool Assets
    {
        get => Def("Assets");
        set => Put("Assets", value);
    }

    // Bookable resources — the time slots themselves (a court, a barber's chair, a room).
    public static bool Bookings
    {
        get => Def("Bookings");
        set => Put("Bookings", value);
    }

    // Rentals — stock the business rents out and gets back.
    public static bool Rentals
    {
        get => Def("Rentals");
        set => Put("Rentals", value);
    }

    // Optical — prescriptions, and the glasses filled against them.
    public static bool Optical
    {
        get => Def("Optical");
        set => Put("Optical", value);
    }

    // Procurement — the purchase order.
    public static bool Procurement
    {
        get => Def("Procurement");
        set => Put("Procurement", value);
    }

    // The business-intelligence dashboard.
    public static bool Bi
    {
        get => Def("Bi");
        set => Put("Bi", value);
    }
}
