/*
 * Callback signature that takes one context info string and returns nothing.
 */
namespace ZENMETRA.Platform.Services.Hosting.Inspectors.Bases
{
    public delegate void SetContextInfoDelegate(string contextInfo);
}
