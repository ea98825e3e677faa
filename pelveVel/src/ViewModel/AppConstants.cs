namespace pelveVel.ViewModel
{
    /// <summary>
    /// Constants of the views: the UI cultures whose layout differs, by LCID, and the ids of the
    /// colour picker's rectangle grids (ColorPickerViewModel walks 1..10 and 101..102).
    /// </summary>
    public static class AppConstants
    {
        public enum LCIDDef
        {
            Japanese = 0x0411,
            German = 0x0407,
            French = 0x040C,
            Chinese_Taiwan = 0x0404,
            English_US = 0x0409,
            Spanish = 0x0C0A,
            Portuguese = 0x0816,
        }

        public enum ColorRectGridIndexID
        {
            ColorGrid1_ColorID = 1,
            ColorGrid2_ColorID,
            ColorGrid3_ColorID,
            ColorGrid4_ColorID,
            ColorGrid5_ColorID,
            ColorGrid6_ColorID,
            ColorGrid7_ColorID,
            ColorGrid8_ColorID,
            ColorGrid9_ColorID,
            ColorGrid10_ColorID,
            DefTopGrid1_ColorID = 101,
            DefTopGrid2_ColorID,
        }
    }
}
