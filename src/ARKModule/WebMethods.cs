/*
 * Keeps the ARKApplication it is given but declares no web methods.
 */
using ModuleShared;

namespace ARKModule
{
    public class WebMethods : WebMethodsBase
    {
        private readonly ARKApplication app;

        public WebMethods(ARKApplication app)
        {
            this.app = app;
        }
    }
}
