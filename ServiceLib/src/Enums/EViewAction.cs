namespace ServiceLib.Enums;

/// <summary>What a view model asks its view to do through the update-view callback.</summary>
public enum EViewAction
{
}
