using System;

namespace NGBridge
{
    /// <summary>
    /// The products that share this core; the SQL-deck product also binds its keys in the SQL
    /// query editor.
    /// </summary>
    public enum EProduct
    {
        PROD_VS_VIEMU,
        PROD_VS_SQLDECK
    }

    /// <summary>
    /// The names a product goes by: the short one names its registry key, the full one its
    /// dialogs.
    /// </summary>
    public class ProductData
    {
        EProduct m_eProduct;

        public ProductData(EProduct _eProduct)
        {
            m_eProduct = _eProduct;
        }

        public EProduct ProductId()
        {
            return m_eProduct;
        }

        public string ShortName()
        {
            return (m_eProduct == EProduct.PROD_VS_SQLDECK) ? "SQLDeck" : "ViEmu";
        }

        public string FullName()
        {
            return ShortName() + " for Visual Studio";
        }
    }

    /// <summary>
    /// The names under which the licence and trial records are kept, set by ViEmuProt before any
    /// check runs.
    /// </summary>
    public class LicenseData
    {
        public static string ShortNameForNewKey = null;
        public static string FullNameForNewKey = null;
    }
}
