/*
 * Record holding an identifier and a width.
 */
namespace v2rayN.Desktop.Views.Cyviro;

public sealed record SceneOut(string Id, double W);
