/*
 * Shows a modal window that lets the user choose a customer for one or more parts, or create a new
 * one from the search text. Pick builds the dialog, runs it and returns the chosen Customer unless
 * the dialog reports Cancelled. The search box is bound to SearchText, whose setter schedules
 * FillChoices; FillChoices clears the content panel and has Fill rebuild one expander of buttons
 * from the cached AllCustomers list. Clicking a button stores its Customer and closes the window,
 * and each button builds a fuller tooltip the first time it opens.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

using Dradetor.Controls;

namespace Dradetor {
    public class CustomerPickerDlg : PXWindow {
        public Customer Customer { get; set; }
        string           mSearchText;
        /// <summary>
        /// Cache filled on first read of AllCustomers and reused for every later rebuild while the
        /// dialog lives.
        /// </summary>
        List<Customer>   mCustomers;
        DockPanel        mTop,
                         mContent;

        /// <summary>
        /// Parts being assigned; used for the title suffix and to highlight the customers they
        /// already carry.
        /// </summary>
        List<Part> mParts = new List<Part>();

        CustomerPickerDlg(IEnumerable<Part> parts) {
            string title = XLator.XL((Str)614);
            Init(title, EFlag.EnterKeyClose|EFlag.EscapeKeyClose|EFlag.MinimizeBox| EFlag.CenterOwner);
            if (parts != null) 
                mParts.AddRange(parts);

            // One part appends its own name to the title; several append a count text from string
            // 169, so three parts pass 3 into XLator.XL.
            if (mParts.Count() == 1) 
                title += "  *" + mParts.First().Name + "*";
            else if (mParts.Count() > 1) 
                title += "  `" + XLator.XL((Str)169, mParts.Count()) +"`";

            mTop = new DockPanel { Background = System.Windows.Media.Brushes.LightGray }.SetMargin(4);
            mTop.Add(title.Render(), Dock.Top);
            var top    = new DockPanel { Background = System.Windows.Media.Brushes.LightGray }.SetMargin(4);
            var search = new PXSearchBox { Width = 220, Background = FBrush.CtrlBgrd }.SetMargin(2)
                                                                                      .Set(VerticalAlignment.Center)
                                                                                      .Set(HorizontalAlignment.Left);
            search.TextBox.Prompt = (Str)192;
            var create = new PXButton() { MinWidth   = 80,
                                          Height     = 23,
                                          Content    = 57.XL(),
                                          Tag        = 57.XL(),
                                          ToolTip    = 57.XLTip().Render()
                                      }.Set(HorizontalAlignment.Left)
                                       .Set(VerticalAlignment.Center);
            create.Click += (s, e) => {
                var name = search.TextBox.Text;
                // Creation happens only for a non-blank name that Customer.Get does not already
                // find; otherwise the click does nothing and the dialog stays open.
                if (!name.IsBlank() && Customer.Get(name) == null) {
                    Customer.Add(name);
                    // The new record is read back through Customer.Get so the dialog returns the
                    // stored instance.
                    Customer = Customer.Get(name);
                    Close();
                }
            };
            top.Add(search, Dock.Left);
            top.Add(create, Dock.Left);
            // Two-way link between the text box and SearchText; each text change goes through the
            // setter below, which triggers the refresh.
            search.TextBox.DataBind(TextBox.TextProperty, nameof(SearchText), this);
            Panel.Add(mTop, Dock.Top);
            Panel.Add(top, Dock.Top);
            Panel.Add(new ScrollViewer { Content = mContent = new DockPanel() },Dock.Top);
            // Choices are built only once the window is loaded, then keyboard focus goes to the
            // search text box.
            Loaded += (_,_) => { 
                FillChoices();
                search.FocusEx();
                Keyboard.Focus(search.TextBox);
            };
            // Ctrl+F moves focus back to the search box from anywhere in the window.
            KeyDown += (s, e) => {
                if (UI.CtrlPressed) { 
                    if (e.Key == Key.F) { 
                        search.FocusEx();
                        Keyboard.Focus(search.TextBox);
                    }
                }
            };
        }


        void FillChoices() {
            mContent.Children.Clear();
            Fill((Str)186, AllCustomers); 
        }

        void Fill(Str title, IEnumerable customers) {
            if (customers == null) return;
            // Null entries are dropped and each customer is paired with its name text, which is
            // what the filter and button caption use.
            var select = customers.Cast<Customer>().NonNull().Select(x => (x.Name.ToString(), x));
            // With search text present, only names for which ContainsIC matches it are kept.
            if (!mSearchText.IsBlank()) 
                select = select.Where(x => x.Item1.ContainsIC(mSearchText));
            var wrap = new WrapPanel();
            // Customer values of the parts, deduplicated, used only for highlighting below.
            var matched = mParts.Select(x => x.Customer).Distinct().ToList();
            foreach ((string name, Customer cust) in select) {
                var btn = new PXButton() { 
                            MinWidth        = 100,
                            MinHeight       = 23,
                            Content         = name,
                            Tag             = cust,
                            ToolTip         = name
                         }.SetFont(Theme.EFont.FORM);
                // A name matching a part's current customer value is shown with the selection
                // background.
                if (matched.Contains(name))
                    btn.Background = FBrush.SelectionBgrd;
                // An empty customer value on any part highlights the default customer instead.
                if (cust.IsDefault && matched.Contains(""))
                    btn.Background = FBrush.SelectionBgrd;
                // Without a filter the buttons are capped at 150 wide, so long names are clipped
                // only in the unfiltered view.
                if (SearchText.IsBlank()) 
                    btn.MaxWidth = 150;

                btn.SetMargin(5);
                btn.ToolTipOpening += OnBtnToolTipOpening;
                btn.Click          += OnCustClick;
                wrap.Children.Add(btn);
            }
            // An empty result after filtering adds no expander at all, leaving the content panel
            // blank.
            if (wrap.Children.Count == 0) 
                return;
            // The header shows the translated title plus the button count, and the second argument
            // is built from the class name and title.
            var expander = new PXExpander( (XLator.XL(title)+$"  `{wrap.Children.Count}`").Render().SetTooltip(title.XLTip()).SetMargin(0,0,0,1).SetFgrd(FBrush.GroupDivText)
                                         ,$"CustomerPickerDlg."+title)
                           .SetMargin(1);
            expander.Panel.Add(wrap);
            mContent.Add(expander, Dock.Top);        
        }
        void OnCustClick(object sender, RoutedEventArgs e) { 
            if ((sender as Button) is not Button btn) return;
            if (btn.Tag is not Customer cust) return;
            Customer = cust;
            Close();
        }

        void OnBtnToolTipOpening(object sender, ToolTipEventArgs e) {
            if ((sender as PXButton) is not PXButton btn) return;
            if (btn.ToolTip is not string) return;
            var cust = btn.Tag as Customer;
            // The handler detaches itself, so the fuller tooltip is built once per button and
            // later openings reuse it.
            btn.ToolTipOpening -= OnBtnToolTipOpening;
            if (cust != null) {
                string tip = "*"+cust.Name+"*\n" 
                                    + "---\n"
                                    + XLator.XL((Str)186);
                btn.SetTooltip(tip);
            }
        }

        public string SearchText {
            get => mSearchText;
            set { 
                if (value == mSearchText) return;
                mSearchText = value;
                // Rather than rebuilding at once, FillChoices is handed to Act.Delay; the equality
                // check above avoids scheduling when the bound text is unchanged.
                Act.Delay(FillChoices, 500, int.MaxValue, true);
            }
        }

        List<Customer> AllCustomers {
            get {
                if (mCustomers != null) return mCustomers;

                if (mCustomers.IsBlank()) 
                    mCustomers = Customer.All.OrderBy(x => x.Name).ToList();
                // The default customer is inserted at index 0 when the list is first built, so it
                // always heads the choices.
                mCustomers.Insert(0, Customer.Default);
                return mCustomers;
            }
        }
        
  
        /// <summary>
        /// A single part is wrapped in a one-element array; null passes null, leaving the title
        /// without a suffix.
        /// </summary>
        public static Customer Pick(Part part = null)                            => Pick(part == null ? null : new[] { part });
        public static Customer Pick(IEnumerable<Part> parts) {
            var dlg = new CustomerPickerDlg(parts) {
                Width = 600,
                Height = 400
            };
            PX.RunDialog(dlg);
            // A cancelled dialog yields null; otherwise the customer set by a button click or by
            // the create button, which stays unset if the user closes another way.
            return dlg.Cancelled ? null : dlg.Customer;
        }
    }
}
