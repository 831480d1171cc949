namespace renraNor.Properties
{
    /// <summary>
    /// Resources.resx 의 이미지와 아이콘을 읽는 클래스.
    /// </summary>
    internal static class Resources
    {
        private static System.Resources.ResourceManager resourceMan;

        internal static System.Resources.ResourceManager ResourceManager
        {
            get
            {
                if (resourceMan == null)
                    resourceMan = new System.Resources.ResourceManager("renraNor.Properties.Resources", typeof(Resources).Assembly);
                return resourceMan;
            }
        }

        internal static System.Drawing.Bitmap back => (System.Drawing.Bitmap)ResourceManager.GetObject("back");

        internal static System.Drawing.Bitmap forward => (System.Drawing.Bitmap)ResourceManager.GetObject("forward");

        internal static System.Drawing.Bitmap go => (System.Drawing.Bitmap)ResourceManager.GetObject("go");

        internal static System.Drawing.Bitmap home => (System.Drawing.Bitmap)ResourceManager.GetObject("home");

        internal static System.Drawing.Bitmap refresh => (System.Drawing.Bitmap)ResourceManager.GetObject("refresh");

        internal static System.Drawing.Icon icon => (System.Drawing.Icon)ResourceManager.GetObject("icon");

        internal static System.Drawing.Icon linkable => (System.Drawing.Icon)ResourceManager.GetObject("linkable");
    }
}
