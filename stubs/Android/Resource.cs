// Stand-in for the Android platform, not the platform: framework resource ids (values as in Android's framework-res).
namespace Android
{
    public static class Resource
    {
        public static class Attribute
        {
            public const int ColorForeground = 0x01010030;
            public const int TextColorPrimary = 0x01010036;
            public const int TextColorSecondary = 0x01010038;
            public const int TextColorPrimaryInverse = 0x01010039;
            public const int ListDivider = 0x01010214;
            public const int ListPreferredItemPaddingLeft = 0x010103a3;
            public const int ListPreferredItemPaddingRight = 0x010103a4;
        }

        public static class Drawable
        {
            public const int IcMenuCloseClearCancel = 0x01080038;
        }

        public static class Id
        {
            public const int Content = 0x01020002;
            public const int Text1 = 0x01020014;
            public const int Home = 0x0102002c;
        }

        public static class Layout
        {
            public const int SimpleListItem1 = 0x01090003;
            public const int SimpleSpinnerItem = 0x01090008;
            public const int SimpleSpinnerDropDownItem = 0x01090009;
        }

        public static class String
        {
            public const int Cancel = 0x01040000;
            public const int No = 0x01040009;
            public const int Ok = 0x0104000a;
            public const int Yes = 0x01040013;
        }
    }
}
