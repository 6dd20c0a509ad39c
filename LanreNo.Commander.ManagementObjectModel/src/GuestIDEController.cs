using System;
using LanreNo.Diagnostic.ExceptionHandling;
 
namespace LanreNo.Commander.ManagementObjectModel
{
    /// <summary>
    /// This is a class representing an IDE controller. The GuestObject class can use this class as
    /// well as the related classes to change the configuration of the virtual environment.
    /// Usually a controller only makes sense when added to a guest.
    /// </summary>
    public sealed class GuestIDEController : Controller
    {
        /// <summary>
        /// Initializes a new instance of the GuestIDEController class.
        /// </summary>
        public GuestIDEController()
            : base()
        {}

        /// <summary>
        /// Gets the resource subtype for a guest IDE controller.
        /// </summary>
        /// <returns>Returns the resource subtype.</returns>
        public static string GetResourceSubtype()
        {
            return "Microsoft Emulated IDE Controller";
        }

        public static string GetResourceSubtypeV2()
        {
            return "Microsoft:Hyper-V:Emulated IDE Controller";
        }

        #region Resource Properties

        /// <summary>
        /// Gets the resource subtype for a guest IDE controller. Used when creating new IDE controllers.
        /// </summary>
        public override string ResourceSubtype
        {
            get { return GuestIDEController.GetResourceSubtype(); }
        }

        public override string ResourceSubtypeV2
        {
            get { return GuestIDEController.GetResourceSubtypeV2(); }
        }

        /// <summary>
        /// Gets the resource type of a guest IDE controller.
        /// </summary>
        public override ResourceType ResourceType
        {
            get { return ResourceType.IDEController; }
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Sets the name of the guest IDE controller so that all drives are identifiable as well.
        /// </summary>
        /// <param name="instanceNumber"></param>
        public void SetNameForInstance(int instanceNumber)
        {
            // For example, instance 1 gives the name "IDE Controller 1".
            this.Name = String.Format("{0} {1}", this.ResourceName, instanceNumber);
        }

        #endregion

        #region Controller Properties

        /// <summary>
        /// Gets the max number of Channels of a guest IDE controller.
        /// </summary>
        public override int MaxChannels
        {
            // An IDE controller has two channels, so at most two drives can be attached to it.
            get { return 2; }
        }

        /// <summary>
        /// Gets the resource name of a guest IDE controller. Used when creating new IDE controllers.
        /// </summary>
        public override string ResourceName
        {
            get { return "IDE Controller"; }
        }
        #endregion
    }
}
