/*
 * Gives the WebView2 control passed to the constructor a browser environment whose user data
 * folder is a temp subfolder named after the executing assembly, then optionally hides the control
 * and opens a URL. Await InitEnvironment before using the control; any failure is only written to
 * the console.
 */
using System;
using System.IO;
using Microsoft.Web.WebView2.Core;
using System.Reflection;
using Microsoft.Web.WebView2.Wpf;
using System.Windows;
using System.Threading.Tasks;

namespace SpacesLib.Models
{
    internal class WebViewHelper
    {
        private WebView2 webView;

        public WebViewHelper(WebView2 webView2)
        {
            webView = webView2;
        }

        public async Task InitEnvironment(bool visible, String url)
        {
            try
            {
                String strBaseFolder = Path.Combine(Path.GetTempPath(), Assembly.GetExecutingAssembly().GetName().Name);
                // A null browser folder makes CreateAsync use the installed WebView2 Runtime; a
                // malformed url throws at the Uri constructor below and lands in the catch.
                CoreWebView2Environment environment = await CoreWebView2Environment.CreateAsync(null, strBaseFolder);
                await webView.EnsureCoreWebView2Async(environment);
                if (!visible)
                {
                    webView.Visibility = Visibility.Collapsed;
                }
                if (!string.IsNullOrEmpty(url))
                {
                    webView.Source = new Uri(url);
                }
            }
            catch (Exception ez)
            {
                Console.WriteLine(ez.Message);
            }
        }
    }
}
