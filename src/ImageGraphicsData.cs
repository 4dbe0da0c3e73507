namespace Rendario.Applications.Perseus.Plugin.TEM.Manager
{
    /// <summary>
    /// Provides access to constant define strings which are used to put graphic onto an odb image.
    /// </summary>
    public static class ImageGraphicsData
    {
        /// <summary>
        /// Defines a new graphic data item in Image.SpecialInfo.GraphicsData after successfully calculating 3rd processed image
        /// </summary>
        public const string NewGraphicData = nameof(NewGraphicData);

        /// <summary>
        /// Defines the element name of the primary circle
        /// </summary>
        public const string PrimaryCircle = nameof(PrimaryCircle);

        /// <summary>
        /// Defines the element name of the secondary circle
        /// </summary>
        public const string SecondaryCircle = nameof(SecondaryCircle);

        /// <summary>
        /// Defines the element of the start arrow line
        /// </summary>
        public const string StartArrowLine = nameof(StartArrowLine);

        /// <summary>
        /// Defines the element of the end arrow line
        /// </summary>
        public const string EndArrowLine = nameof(EndArrowLine);
        
        /// <summary>
        /// Defines the element of the first head of the start arrow
        /// </summary>
        public const string StartArrowHead1 = nameof(StartArrowHead1);
        
        /// <summary>
        /// Defines the element of the first head of the end arrow
        /// </summary>
        public const string EndArrowHead1 = nameof(EndArrowHead1);
        
        /// <summary>
        /// Defines the element of the second head of the start arrow
        /// </summary>
        public const string StartArrowHead2 = nameof(StartArrowHead2);
        
        /// <summary>
        /// Defines the element of the second head of the end arrow
        /// </summary>
        public const string EndArrowHead2 = nameof(EndArrowHead2);

        /// <summary>
        /// Defines the element of the cross
        /// </summary>
        public const string ShowCross = nameof(ShowCross);

        /// <summary>
        /// Defines the element of the cross center
        /// </summary>
        public const string CrossCenter = nameof(CrossCenter);

    }
}
