/*
 * Loads the bookings view and takes the client and provider column headers from
 * BookingService.Word. Both provider columns share one label.
 */
using System.Windows.Controls;
using Seldazo.App.ViewModels;
using Seldazo.Core.Localization;
using Seldazo.Core.Services;

namespace Seldazo.App.Views;

public partial class BookingsView : UserControl
{
    public BookingsView()
    {
        InitializeComponent();
        ColClient.Header = BookingService.Word("client");
        ColProvider.Header = ColPatientBookingProvider.Header = BookingService.Word("provider");
    }
}
