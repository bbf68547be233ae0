/*
 * Stores the product data, copies its short and full names into LicenseData's static fields, and
 * then runs two Module1 steps. Each step has its own try, so a failure in the first does not stop
 * the second.
 */
using System;
using System.Windows;    // MessageBox

using EnvDTE;
using NGBridge;

using VTUIHelper;

internal class ViEmuProt
{
    public static void InitializeLicenseStuff(ProductData _productData)
    {
        Exception v_except1 = null;
        Exception v_except2 = null;

        ms_productData = _productData;

        // Both names are set before either Module1 call runs.
        LicenseData.ShortNameForNewKey = ms_productData.ShortName();
        LicenseData.FullNameForNewKey = ms_productData.FullName();

        try
        {
            Module1.vep_WriteTrialPeriodControlItemsIfFirstTime(_productData);
        }
        catch (Exception e)
        {
            v_except1 = e;
            VSHub.ExceptionHandling.HandleException(v_except1);
        }

        try
        {
            // Module1.ark runs only when vep_CheckRegistered returns false.
            if (Module1.vep_CheckRegistered() == false)
            {
                Module1.ark(_productData);
            }
        }
        catch (Exception e)
        {
            v_except2 = e;

            // Only this second step shows a message box to the user before the exception is
            // reported; a failure in the first step is only reported.
            MessageBoxResult messageBoxResult = System.Windows.MessageBox.Show("ViEmu incorrectly installed, please contact support.", "ViEmu", System.Windows.MessageBoxButton.OK);

            VSHub.ExceptionHandling.HandleException(v_except2);
        }
    }

    //
    // data members
    //

    public static ProductData ms_productData = null;
}
