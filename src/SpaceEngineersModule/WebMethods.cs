/*
 * Gives the module a web API object that adds nothing to WebMethodsBase.
 */
using ModuleShared;

namespace SpaceEngineersModule
{
    public class WebMethods : WebMethodsBase
    {
    }
}
