/*
 * Immutable value pairing a kind label with a decimal total and count, compared by value.
 */
namespace Seldazo.App.ViewModels;

public sealed record AccountKindTotal(string Kind, decimal Total, int Count);
