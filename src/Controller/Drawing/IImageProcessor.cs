using System.Collections.Generic;

namespace MediaBrowser.Controller.Drawing
{
    public interface IImageProcessor
    {
        /// <summary>
        /// The encoders in preference order.
        /// </summary>
        void SetImageEncoders(IEnumerable<IImageEncoder> encoders);
    }
}
