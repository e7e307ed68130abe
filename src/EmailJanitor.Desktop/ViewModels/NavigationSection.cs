/*
 * Declares the navigation sections and the support pages as two enums, whose default values are
 * Connection and AppPasswordHelp.
 */
namespace EmailJanitor.Desktop.ViewModels;

public enum NavigationSection
{
    Connection,
    BasicClean,
    Organization,
    License,
    Help,
    Dashboard,
    Settings
}

public enum SupportPage
{
    AppPasswordHelp,
    Contact,
    Privacy,
    Terms,
    Disclaimer
}
