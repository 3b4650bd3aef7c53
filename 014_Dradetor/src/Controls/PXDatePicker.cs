/*
 * Shows a small dialog for choosing a date, pairing a Calendar with a spin box that holds an
 * offset in days from today. Each side updates the other: a spin change selects today plus the
 * offset, and a calendar selection writes the day difference back. Double-clicking a day closes
 * the dialog with that selection, while the cancel icon marks it Cancelled, in which case Pick
 * returns the original value.
 */
using PocketDradetor;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media.Effects;

namespace Dradetor.Controls
{
    public class PXDatePicker : PXWindow
    {
        private readonly Calendar mCalendar;

        public PXDatePicker()
        {
            Init("",
                 EFlag.NoControlPanel|EFlag.LinksDisabled|EFlag.MoveDisabled|EFlag.ButtonCancel|EFlag.ButtonOk,EPermit.None,null);

            var panel =new StackPanel{Orientation =Orientation.Horizontal}
                .SetMargin(2, 8, 2, 4);
            // Day offset from today, limited to the range -999 through 9999.
            var spin=new PXSpinBox(0, -999, 9999, 1,1).SetWidth(40).SetMargin(0, 0, 4, 0);
            panel.Add(spin);

            var todayLink=new PXLink(XLator.XL(Str.Today).ToLower()){BaselineAlignment=BaselineAlignment.Center,ToolTip=Markdown.Render(XLator.XLTip(Str.Today))}
                .SetWeight(FontWeights.SemiBold);

            var txt=UI.MakeTextBlock(XLator.XL(Str.Date).ToLower()+" ").Set(VerticalAlignment.Center);
            txt.Inlines.Add(todayLink);
            panel.Add(txt);

            var decoBorder=new Border()
                .Set(VerticalAlignment.Center).Set(HorizontalAlignment.Right)
                .SetMargin(6,-18,-6,0).SetTooltip(175)
                ;

            decoBorder.MouseDown+=(s,e)=>
            {
                Cancelled=true;
                Close();
            };

            var cancelImg=UI.Icon("cancel");

            decoBorder.Child=cancelImg;
            panel.Add(decoBorder);

            Panel.Add(panel, Dock.Top);

            Panel.Add(mCalendar=new Calendar(), Dock.Top);
            Style dayButtonStyle=new Style(typeof(CalendarDayButton));
            // Closes without setting Cancelled, so the double-clicked day is accepted.
            dayButtonStyle.Setters.Add(new EventSetter(Control.MouseDoubleClickEvent, new MouseButtonEventHandler((sender, e)=>Close())));
            mCalendar.CalendarDayButtonStyle=dayButtonStyle;
            mCalendar.Focusable=false;

            todayLink.Click+=(a,b)=>
            {
                spin.Value=0;
            };
            spin.ValueChanged+=(a,b)=>
            {
                // An offset of 3 selects the day three days after today. The equality check avoids
                // setting a date that is already selected, which would raise the calendar's
                // handler again.
                var date=DateTime.Today.AddDays(spin.Value);

                if (mCalendar.SelectedDate!=date)
                {
                    mCalendar.SelectedDate=
                        mCalendar.DisplayDate=date;
                }
            };

            mCalendar.SelectedDatesChanged+=(a,b)=>
            {
                // A cleared selection gives a null difference, which resets the offset to 0.
                spin.Value=(mCalendar.SelectedDate-DateTime.Today)?.TotalDays??0;
            };
        }

        public DateTime Date { get => mCalendar.SelectedDate.GetValueOrDefault(); 
            
            set => mCalendar.SelectedDate=mCalendar.DisplayDate=value; 
        }

        public static DateTime Pick(DateTime dt)
        {
            // Setting Date fires the calendar handler, so the spin box starts at the matching
            // offset.
            var picker = new PXDatePicker(){Date=dt};
            PX.RunDialog(picker);
            return picker.Cancelled ? dt : picker.Date;
        }

        public static int Pick(int due)
        {
            // Converts the due value to a date, lets the user pick, and converts the result back.
            return BConverters.DTToDue(Pick(BConverters.DueToDT(due)));
        }
    }
}
