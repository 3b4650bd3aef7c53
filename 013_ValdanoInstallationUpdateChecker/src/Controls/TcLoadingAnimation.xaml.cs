/*
 * Shows a loading indicator whose text comes from the Message dependency property; the property's
 * change callback copies each new value into the cpMessage element defined in the XAML.
 */
using System;
using System.CodeDom.Compiler;
using System.Windows;
using System.Windows.Controls;

namespace Valdano.Installation.UpdateChecker.Controls
{
    public partial class TcLoadingAnimation : UserControl
    {
        #region Constructor

        /// <summary>
        /// Initializes a new instance of the <see cref="TcLoadingAnimation"/> class.
        /// </summary>
        public TcLoadingAnimation()
        {
            InitializeComponent();
        }

        #endregion

        #region DependencyProperties

        public static readonly DependencyProperty SMessageProperty = DependencyProperty.Register("Message", typeof(String), typeof(TcLoadingAnimation), new PropertyMetadata(null, MessageChanged));

        /// <summary>
        /// The loading message to be displayed.
        /// </summary>
        public String Message
        {
            get { return GetValue(SMessageProperty) as String; }
            set { SetValue(SMessageProperty, value); }
        }

        /// <summary>
        /// Runs only when Message actually changes, so the initial null default never reaches
        /// cpMessage; the cast holds because the property is registered with this control type as
        /// its owner.
        /// </summary>
        private static void MessageChanged(DependencyObject dependencyObject, DependencyPropertyChangedEventArgs e)
        {
            TcLoadingAnimation typedDependencyObject = (TcLoadingAnimation)dependencyObject;
            typedDependencyObject.cpMessage.Content = typedDependencyObject.Message;
        }

        #endregion
    }
}
