/*
 * One label and value line shown under a client slot of the document form.
 */
namespace Valneren.App.ViewModels;

public sealed record ClientField(string Label, string Value);
