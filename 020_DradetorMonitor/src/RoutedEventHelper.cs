/*
 * Forwards raising, adding and removing routed events to whichever of UIElement or ContentElement
 * the target is, since DependencyObject itself has none of these methods. Any other type, and
 * null, is ignored without an error.
 */
using System;
using System.Windows;

namespace Dradetor.Monitor
{
    internal static class RoutedEventHelper
    {
        internal static void RaiseEvent( DependencyObject target, RoutedEventArgs args )
        {
            if( target is UIElement uie )
            {
                uie.RaiseEvent( args );
                return;
            }

            // ContentElement covers flow-content elements, which are not UIElements.
            if( target is ContentElement ce )
            {
                ce.RaiseEvent( args );
                return;
            }
        }

        /// <summary>
        /// Handlers added here use the overload without handledEventsToo, so they do not run for
        /// events that are already marked handled.
        /// </summary>
        internal static void AddHandler( DependencyObject element, RoutedEvent routedEvent, Delegate handler )
        {
            if( element is UIElement uie )
            {
                uie.AddHandler( routedEvent, handler );
                return;
            }

            if( element is ContentElement ce )
            {
                ce.AddHandler( routedEvent, handler );
                return;
            }
        }

        internal static void RemoveHandler( DependencyObject element, RoutedEvent routedEvent, Delegate handler )
        {
            if( element is UIElement uie )
            {
                uie.RemoveHandler( routedEvent, handler );
                return;
            }

            if( element is ContentElement ce )
            {
                ce.RemoveHandler( routedEvent, handler );
                return;
            }
        }
    }
}
