using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace Flux.Controls
{
	/// <summary>
	/// Composes a filter from tagged values: a derived class names its tags and reads/writes each
	/// value; the description lists every tag that has a value.
	/// </summary>
	public abstract class FilterComposer : StackPanel
	{
		protected FilterComposer()
		{
			Loaded += (s, e) => Render();
		}

		/// <summary>One check box per tag: checked when the tag filters, with its value.</summary>
		void Render()
		{
			Children.Clear();
			foreach (EGTag tag in Tags)
			{
				string text = Describe(GetValue(tag));
				var cb = new CheckBox
				{
					Content = text.IsBlank() ? tag.XL() : $"{tag.XL()}: {text}",
					IsChecked = !text.IsBlank(),
					IsEnabled = !IsReadOnly(tag),
					Margin = new Thickness(2),
				};
				cb.Click += (s, e) => Enable(tag, cb.IsChecked == true);
				Children.Add(cb);
			}
		}

		protected abstract EGTag[] Tags { get; }
		protected abstract object GetValue(EGTag tag);
		protected abstract object GetDefaultValue(EGTag tag);
		protected abstract object GetDomain(EGTag tag);
		protected abstract bool IsReadOnly(EGTag tag);
		protected abstract void SetValue(EGTag tag, object value);

		/// <summary>Called after a value has been changed through the composer.</summary>
		public Action Updated;

		/// <summary>True when no tag has a value.</summary>
		public bool IsEmpty => Tags.All(t => Describe(GetValue(t)).IsBlank());

		/// <summary>Show the current values and report them to the listener.</summary>
		public void Update()
		{
			Render();
			Updated?.Invoke();
		}

		/// <summary>Describe the active filter: "Tag: value" for each tag that has a value, joined by "; ".</summary>
		public string GetFilterDesc()
		{
			var parts = new List<string>();
			foreach (EGTag tag in Tags)
			{
				string text = Describe(GetValue(tag));
				if (!text.IsBlank())
					parts.Add($"{tag.XL()}: {text}");
			}
			return string.Join("; ", parts);
		}

		/// <summary>Turn a filter on with its default value, or off.</summary>
		public void Enable(EGTag tag, bool on)
		{
			if (IsReadOnly(tag))
				return;
			SetValue(tag, on ? GetDefaultValue(tag) : Empty(GetDefaultValue(tag)));
			Update();
		}

		static object Empty(object sample) => sample switch
		{
			string[] => Array.Empty<string>(),
			DRange => new DRange(),
			_ => "",
		};

		static string Describe(object value) => value switch
		{
			null => null,
			string s => s,
			string[] a => string.Join(", ", a),
			DRange r => r.IsEmpty ? null : $"{r.Min:0.###}-{r.Max:0.###}",
			_ => value.ToString(),
		};
	}
}
