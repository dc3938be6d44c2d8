/*
 * Draws a horizontal gauge around a nominal value: Upper and Lower are offsets from Nominal that
 * mark the limits, and Value is shown as a bar starting at the centre. UpdateView runs when
 * Nominal, Lower or Upper change or the control is resized. It recomputes the scale and marker
 * positions, then calls UpdateValue. UpdateValue runs alone when only Value or Internal change and
 * reuses the last scale. Results go into plain properties that raise PropertyChanged, so a
 * template can bind to them.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Timers;
using Concept.Model.Paging;
using Concept.Model.Wpf;
using Concept.Utils.Wpf.XmlSerialization;
using PropertyChangedEventArgs = System.ComponentModel.PropertyChangedEventArgs;
using System.Windows;
using System.Windows.Media;
using System.Windows.Controls;


namespace TlcConnector.DataViewer
{
	/// <summary>
	/// Wpf control for an analog gauge between two boundaries
	/// </summary>
	/// <remarks></remarks>
	public class GaugeViewer : Control, INotifyPropertyChanged
	{
		#region Dependency properties
		/// <summary>
		/// Nominal is placed at the horizontal centre, and every position is measured relative to
		/// it.
		/// </summary>
		public static readonly DependencyProperty NominalProperty = DependencyProperty.Register
			(
				"Nominal",
				typeof(double),
				typeof(GaugeViewer),
				new PropertyMetadata
					(
					(double)0,
					delegate(DependencyObject d, DependencyPropertyChangedEventArgs e)
						{
							((GaugeViewer)d).UpdateView();
						}
					)
			);

		public static readonly DependencyProperty LowerProperty = DependencyProperty.Register
			(
				"Lower",
				typeof(double),
				typeof(GaugeViewer),
				new PropertyMetadata(double.MinValue,
					delegate(DependencyObject d, DependencyPropertyChangedEventArgs e)
						{
							((GaugeViewer)d).UpdateView();
						}
					)

			);

		public static readonly DependencyProperty UpperProperty = DependencyProperty.Register
			(
				"Upper",
				typeof(double),
				typeof(GaugeViewer),
				new PropertyMetadata(double.MaxValue,
					delegate(DependencyObject d, DependencyPropertyChangedEventArgs e)
						{
							((GaugeViewer)d).UpdateView();
						}
					)
			);

		/// <summary>
		/// A Value change redraws only the bar and its colour; the scale stays as last computed by
		/// UpdateView.
		/// </summary>
		public static readonly DependencyProperty ValueProperty = DependencyProperty.Register
			(
				"Value",
				typeof(double),
				typeof(GaugeViewer),
				new PropertyMetadata(
					(double)0,
					delegate(DependencyObject d, DependencyPropertyChangedEventArgs e)
						{
							((GaugeViewer)d).UpdateValue();
						}
					)
			);

		/// <summary>
		/// Internal decides which side of the limits counts as a warning and which as an error; see
		/// UpdateValue.
		/// </summary>
		public static readonly DependencyProperty InternalProperty = DependencyProperty.Register
			(
				"Internal",
				typeof(bool),
				typeof(GaugeViewer),
				new PropertyMetadata((bool)true,
					delegate(DependencyObject d, DependencyPropertyChangedEventArgs e)
						{
							((GaugeViewer)d).UpdateValue();
						}
					)
			);
		#endregion

		/// <summary>
		/// Adds a 20% margin beyond the farthest limit so the limit markers sit inside the
		/// control's edges.
		/// </summary>
		private const double FactorThershold = 0.2;

		/// <summary>
		/// Set by UpdateView and read by UpdateValue; it stays 0 until UpdateView first runs, and
		/// until then every bar has zero width.
		/// </summary>
		double _scale;
		double _maxValue = 0;
		double _offsetValue = 0;
		double _BarWidth;
		double _BarStart;
		double _LowerPosition;
		double _UpperPosition;
		double _NominalPosition;
		bool _IsUpperPositionVisible;
		bool _IsLowerPositionVisible;
		Brush _Color;

		static Brush _colorNormal;
		static Brush _colorWarning;
		static Brush _colorError;

		/// <summary>
		/// The brushes come from application resources once per type. FindResource throws if a key
		/// is missing, which makes type initialization fail.
		/// </summary>
		static GaugeViewer()
		{
			_colorNormal = (Brush)Application.Current.FindResource("BarColorNormal");
			_colorWarning = (Brush)Application.Current.FindResource("BarColorWarning");
			_colorError = (Brush)Application.Current.FindResource("BarColorError");
		}

		public GaugeViewer()
		{
			SizeChanged += GaugeViewer_SizeChanged;
		}

		void GaugeViewer_SizeChanged(object sender, SizeChangedEventArgs e)
		{
			UpdateView();
		}

		#region Properties
		public double Nominal
		{
			get { return (double)GetValue(NominalProperty); }
			set { SetValue(NominalProperty, value); }
		}

		public double Lower
		{
			get { return (Double)GetValue(LowerProperty); }
			set { SetValue(LowerProperty, value); }
		}

		public double Upper
		{
			get { return (Double)GetValue(UpperProperty); }
			set { SetValue(UpperProperty, value); }
		}

		public double Value
		{
			get { return (double)GetValue(ValueProperty); }
			set { SetValue(ValueProperty, value); }
		}

		public bool Internal
		{
			get { return (bool)GetValue(InternalProperty); }
			set { SetValue(InternalProperty, value); }
		}

		bool External { get { return !Internal; } }

		public double NominalPosition
		{
			get { return _NominalPosition; }
			set
			{
				if (_NominalPosition != value)
				{
					_NominalPosition = value;
					DoPropertyChanged("NominalPosition");
				}
			}
		}

		public double UpperPosition
		{
			get { return _UpperPosition; }
			set
			{
				if (_UpperPosition != value)
				{
					_UpperPosition = value;
					DoPropertyChanged("UpperPosition");
				}
			}
		}

		public double LowerPosition
		{
			get { return _LowerPosition; }
			set
			{
				if (_LowerPosition != value)
				{
					_LowerPosition = value;
					DoPropertyChanged("LowerPosition");
				}
			}
		}

		public bool IsUpperPositionVisible
		{
			get { return _IsUpperPositionVisible; }
			set
			{
				if (_IsUpperPositionVisible != value)
				{
					_IsUpperPositionVisible = value;
					DoPropertyChanged("IsUpperPositionVisible");
				}
			}
		}

		public bool IsLowerPositionVisible
		{
			get { return _IsLowerPositionVisible; }
			set
			{
				if (_IsLowerPositionVisible != value)
				{
					_IsLowerPositionVisible = value;
					DoPropertyChanged("IsLowerPositionVisible");
				}
			}
		}

		public double BarStart
		{
			get { return _BarStart; }
			set
			{
				if (_BarStart != value)
				{
					_BarStart = value;
					DoPropertyChanged("BarStart");
				}
			}
		}

		public double BarWidth
		{
			get { return _BarWidth; }
			set
			{
				if (_BarWidth != value)
				{
					_BarWidth = value;
					DoPropertyChanged("BarWidth");
				}
			}
		}
		/// <summary>
		/// Unlike the other computed properties, this setter raises PropertyChanged even when the
		/// brush is unchanged.
		/// </summary>
		public Brush Color
		{
			get { return _Color; }
			set
			{
				_Color = value;
				DoPropertyChanged("Color");
			}

		}
		#endregion

		#region Update
		/// <summary>
		/// Does nothing while the control is hidden or has no width, so positions keep their old
		/// values until a later size change or limit change.
		/// </summary>
		private void UpdateView()
		{
			if (IsVisible && ActualWidth > 0)
			{
				// Example: Upper 10, Lower -5, Nominal 100, ActualWidth 240 gives a farthest limit
				// of 10, _maxValue 12 and a scale of 240/24 = 10 pixels per unit.
				double maxDistanceToNominal = Math.Max(Math.Abs(Upper), Math.Abs(Lower));

				_maxValue = maxDistanceToNominal * (1 + FactorThershold);

				_scale = ActualWidth / (_maxValue * 2);

				_offsetValue = _maxValue - Nominal;

				NominalPosition = ActualWidth / 2;

				// Nominal cancels out, so the position is (Upper + _maxValue) * _scale. In the
				// example that gives 220 for Upper and 70 for Lower, either side of the centre at
				// 120.
				UpperPosition = (Upper + Nominal + _offsetValue) * _scale;
				LowerPosition = (Lower + Nominal + _offsetValue) * _scale;

				UpdateValue();

				// A limit offset of 0 would sit on the nominal marker, so its marker is hidden.
				IsUpperPositionVisible = Upper != 0;
				IsLowerPositionVisible = Lower != 0;
			}
		}

		/// <summary>
		/// Turns Value into a bar starting at NominalPosition and picks its brush. With the example
		/// scale, Value 95 gives a width of -50, so the bar is drawn from 70 to 120.
		/// </summary>
		private void UpdateValue()
		{

			double barWidth = ((Value - Nominal) * _scale);

			BarStart = (barWidth < 0) ? NominalPosition + barWidth : NominalPosition;

			BarWidth = Math.Abs(barWidth);

			// Clamps the bar to the control. Value 60 gives -400, so the bar becomes 0 to 120.
			// Value 130 gives +300, which is cut to 240 - 120 = 120.
			if (BarStart < 0)
			{
				BarStart = 0;
				BarWidth = NominalPosition;
			}

			else if (BarWidth + BarStart > ActualWidth)
				BarWidth = ActualWidth - BarStart;

			// These are absolute limits, for example 110 and 95. A value equal to a limit still
			// counts as normal.
			double upper = (Upper + Nominal);
			double lower = (Lower + Nominal);

			// Internal (the default): above the upper limit is a warning and below the lower limit
			// is an error. External reverses the two.
			if (((Value > upper) && Internal) || ((Value < lower) && External))
			{
				Color = _colorWarning;
				return;
			}

			if (((Value > upper) && External) || ((Value < lower) && Internal))
			{
				Color = _colorError;
				return;
			}

			
			Color = _colorNormal;
		}
		#endregion

		/// <summary>
		/// System.Timers.Timer raises Elapsed on a thread-pool thread, so the redraw is marshalled
		/// onto the UI dispatcher, because WPF properties can only be touched there.
		/// </summary>
		void _refreshTimer_Elapsed(object sender, ElapsedEventArgs e)
		{
			Application.Current.Dispatcher.Invoke(new Action(() =>
			{
				UpdateView();
			}));
		}

		public event PropertyChangedEventHandler PropertyChanged;
		private void DoPropertyChanged(string propertyName)
		{
			if (PropertyChanged != null)
				PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
		}
	}
}
