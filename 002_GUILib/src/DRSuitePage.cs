/*
 * Defines the base for suite pages that ask for navigation instead of performing it. A page raises
 * NavEvent with a SuiteNavEventArgs holding either a page id, optionally with parameters, or a
 * ready page instance, and whatever subscribed to NavEvent carries out the move. Hyperlinks in a
 * page can carry the target id in the attached NewPage property and call Navigate on click.
 * Derived pages override the empty virtual hooks to react to device changes, content refreshes and
 * new parameters.
 */
using System;
using System.Collections.Generic;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows;

namespace GUILib
{
    /// <summary>
    /// Each constructor sets only one target form and the other keeps its default, an empty string
    /// for NewPage or null for NewPageObj, which lets a handler tell which kind of request it got.
    /// </summary>
    public class SuiteNavEventArgs : System.EventArgs
    {
        private readonly string newPage = "";
        private readonly Page newPageObj = null;
        private Dictionary<string, object> pageParams = null;

        public SuiteNavEventArgs(string newPage)
        {
            this.newPage = newPage;
        }

        public SuiteNavEventArgs(string newPage, Dictionary<string, object> pageParams)
        {
            this.newPage = newPage;
            this.pageParams = pageParams;
        }

        public SuiteNavEventArgs(Page newPageObj)
        {
            this.newPageObj = newPageObj;
        }

        public string NewPage
        {
            get { return newPage; }
        }

        public Page NewPageObj
        {
            get { return newPageObj; }
        }

        public Dictionary<string, object> PageParams
        {
            get { return pageParams; }
            set { pageParams = value; }
        }
    }

    public class DRSuitePage : Page
    {
        string __pageid = "";
        private PageContext pageContext;
        private Dictionary<string, object> pageParams = null;

        /// <summary>
        /// Raised only through OnSuiteNavEvent; with no subscriber, a navigation request has no
        /// effect.
        /// </summary>
        public event SuiteNavEvent NavEvent;

        public virtual bool NavigateOut()
        {
            return true;
        }

        public virtual void Initialize()
        { 
        
        }

        /// <summary>
        /// Registers the three properties once per type as attached properties, so they can be set
        /// in markup on elements such as hyperlinks as well as read through the instance wrappers
        /// below.
        /// </summary>
        static DRSuitePage() 
        {
            PageIdProperty = DependencyProperty.RegisterAttached(
                    "PageId",
                    typeof(string),
                    typeof(DRSuitePage),
                    new PropertyMetadata());            

            NewWindowProperty = DependencyProperty.RegisterAttached(
                    "NewWindow",
                    typeof(string),
                    typeof(Hyperlink),
                    new PropertyMetadata());

            NewPageProperty = DependencyProperty.RegisterAttached(
                    "NewPage",
                    typeof(string),
                    typeof(Hyperlink),
                    new PropertyMetadata());            
        }

        /// <summary>
        /// Called when the current ATA device has changed.
        /// </summary>
        public virtual void OnCurrentDeviceChanged()
        {
        }

        public virtual void UpdateContent()
        {
        }

        /// <summary>
        /// Notifies derived pages that PageParams has been changed, so that
        /// they can look for the new PageParams.
        /// </summary>
        protected virtual void OnPageParamsChanges()
        { 
         
        }
        /// <summary>
        /// Request navigation based on PageID and some Page Parameters
        /// </summary>
        public void CustomNavigate(string page_id, Dictionary<string, object> parms)
        {
            // Wraps the id and parameters into one request; parms may be null and is passed on as
            // given.
            OnSuiteNavEvent(new SuiteNavEventArgs(page_id, parms));
        }

        /// <summary>
        /// Request navigation to a given page instance.
        /// </summary>
        public void CustomNavigate(Page new_page)
        {
            OnSuiteNavEvent(new SuiteNavEventArgs(new_page));
        }


        protected virtual void OnSuiteNavEvent(SuiteNavEventArgs e)
        {
            if (NavEvent != null)
            {
                NavEvent(e);
            }
        }

        /// <summary>
        /// Reads the target from the sender's attached NewPage, so a click on a hyperlink whose
        /// NewPage is "settings" raises NavEvent with NewPage "settings" and null PageParams; any
        /// other sender, or a missing value, raises nothing.
        /// </summary>
        public void Navigate(object sender, RoutedEventArgs e)
        {
            string newPage = sender is Hyperlink ? GetNewPage((Hyperlink)sender) : null;


            if (newPage != null)
            {
                OnSuiteNavEvent(new SuiteNavEventArgs(newPage));
            }
        }

        #region PageId

        public static readonly DependencyProperty PageIdProperty;

        public static void SetNewWindow(DependencyObject element, string value)
        {
            element.SetValue(NewWindowProperty, value);
        }

        public static string GetNewWindow(DependencyObject element)
        {
            return (string)element.GetValue(NewWindowProperty);
        }

        #endregion

        #region NewWindow

        public static readonly DependencyProperty NewWindowProperty;

        public static void SetNewPage(DependencyObject element, string value)
        {
            element.SetValue(NewPageProperty, value);
        }

        public static string GetNewPage(DependencyObject element)
        {
            return (string)element.GetValue(NewPageProperty);
        }

        #endregion

        #region NewPage

        public static readonly DependencyProperty NewPageProperty;

        /// <summary>
        /// These wrappers use the same properties as the static accessors, so a page's NewPage
        /// equals GetNewPage(page).
        /// </summary>
        public string NewPage
        {
            get { return (string)GetValue(NewPageProperty); }
            set { SetValue(NewPageProperty, value); }
        }

        public string NewWindow
        {
            get { return (string)GetValue(NewWindowProperty); }
            set { SetValue(NewWindowProperty, value); }
        }

        public string PageId
        {
            get { return (string)GetValue(PageIdProperty); }
            set { SetValue(PageIdProperty, value); }
        }

        public PageContext PageContext
        {
            get { return pageContext; }
            set { pageContext = value; }
        }

        /// <summary>
        /// The setter stores the value first and then calls OnPageParamsChanges, so an override
        /// reads the new value; the hook runs on every assignment, even with the same dictionary or
        /// null.
        /// </summary>
        public Dictionary<string, object> PageParams
        {
            get { return pageParams; }
            set { pageParams = value; OnPageParamsChanges(); }
        }

        private bool skipNavigation = false;

        public bool SkipNavigation
        {
            get { return skipNavigation; }
            set { skipNavigation = value; }
        }

        #endregion
    }
}
