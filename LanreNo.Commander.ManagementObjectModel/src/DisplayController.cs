/*
 * Abstract base for display controllers; each subclass reports ResourceType.GraphicsController
 * unless it overrides this again.
 */
namespace LanreNo.Commander.ManagementObjectModel {

    public abstract class DisplayController : VirtualResource {

        #region constructors
        protected DisplayController() {
        }
        #endregion

        public override ResourceType ResourceType {
            get { return ResourceType.GraphicsController; }
        }
    }
}
