/*
 * ReactiveObject base giving subclasses one shared static config and a per-instance view callback.
 */
using ReactiveUI;
using ServiceLib.Enums;
using ServiceLib.Models.Configs;

namespace ServiceLib.Base;

public class MyReactiveObject : ReactiveObject
{
    protected static Config _config;
    protected Func<EViewAction, object, Task<bool>> _updateView;
}
