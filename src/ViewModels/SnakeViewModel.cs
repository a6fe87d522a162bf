/*
 * Holds an image and a four-point outline on it, confirmed through a button command. Setting
 * SnakeImagePath refreshes SnakeImageSource, which loads the file or falls back to a bundled
 * start-up image. Reading SnakePoints then seeds the image's four corners and enables the button.
 * The command runs ProcessCommandSequence, which disables the button and copies the points into
 * NewSnake. When more than one participant is registered on SnakeBarrier, it then blocks until the
 * others signal. Logging, the lock object and change notification come from the inherited base
 * class.
 */
using Snakes.ImageHandling;
using System;
using System.ComponentModel;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace mibelia.ViewModels
{
    public class SnakeViewModel : MIBELIAViewModelBase
    {
        /// <summary>
        /// Receives the confirmed points as integers when the OK command runs; the setter replaces
        /// it under the lock without raising PropertyChanged.
        /// </summary>
        public Contour _newSnake = new Contour();
        /// <summary>
        /// Starts with zero participants, so ProcessCommandSequence waits on it only after its
        /// participant count has grown above one.
        /// </summary>
        public Barrier _snakeBarrier = new Barrier(0);
        /// <summary>
        /// Static, so this point collection is shared by every SnakeViewModel instance.
        /// </summary>
        private static PointCollection _snakePoints = new PointCollection();
        private string _snakeImagePath = string.Empty;
        private bool _buttonEnabled = false;
        private readonly DelegateCommand<string> _clickOnButtonCommand;
        public SnakeViewModel()
        {
            logger.Info("belteTro VR-Wall management utility\n\n");
            logger.Info("Welcome.\n\n");

            // CanExecute just reads ButtonEnabled, so the button follows that flag whenever
            // RaiseCanExecuteChanged is called.
            _clickOnButtonCommand = new DelegateCommand<string>((s) =>
            {
                ProcessCommandSequence(s);
            }, (s) => ButtonEnabled);
        }

        public PointCollection SnakePoints
        {
            get
            {
                // A null collection makes the lifted comparison false, so the getter returns null.
                // Reseeding needs fewer than four points and a non-empty path that does not
                // contain VRWall (a case-sensitive match).
                if (_snakePoints?.Count < 4 && !string.IsNullOrEmpty(SnakeImagePath) && !SnakeImagePath.Contains("VRWall"))
                {
                    lock (_locker)
                    {
                        if (_snakePoints == null) _snakePoints = new PointCollection();
                        else _snakePoints.Clear();

                        // SnakeImageSource loads the image again on each read. A missing file
                        // yields the start-up image, whose size then sets the corners. A load
                        // failure yields UnsetValue, which the cast turns into null.
                        BitmapImage _bitmap = SnakeImageSource as BitmapImage;
                        // no corners while the image could not be loaded
                        if (_bitmap == null)
                            return _snakePoints;
                        // Corners use the last pixel index: a 1200 by 800 image gives (0,0),
                        // (1199,0), (1199,799) and (0,799).
                        int x = _bitmap.PixelWidth-1;
                        int y = _bitmap.PixelHeight-1;
                        _snakePoints.Add(new Point(0, 0));
                        _snakePoints.Add(new Point(x, 0));
                        _snakePoints.Add(new Point(x, y));
                        _snakePoints.Add(new Point(0, y));
                        // This is the only place that enables the button, right after a fresh set
                        // of four corners.
                        ButtonEnabled = true;
                    } 
                }
                return _snakePoints;
            }
            set
            {
                lock (_locker)
                {
                    _snakePoints = value;
                }
                OnPropertyChanged(new PropertyChangedEventArgs("SnakePoints"));
            }
        }
      
        public Contour NewSnake
        {
            get { return _newSnake;}

            set
            {
                lock (_locker)
                {
                    _newSnake = value;
                }
            }

        }
        public Barrier SnakeBarrier
        {
            get { return _snakeBarrier; }

            set
            {
                lock (_locker)
                {
                    _snakeBarrier = value;
                }
            }

        }


        public string SnakeImagePath
        {
            get { return _snakeImagePath; }

            set
            {
                lock (_locker)
                {
                    _snakeImagePath = value;
                }
                OnPropertyChanged(new PropertyChangedEventArgs("SnakeImagePath"));
                // SnakeImageSource is derived from the path, so its binding is told to refresh as
                // well.
                OnPropertyChanged(new PropertyChangedEventArgs("SnakeImageSource"));
            }
        }
        /// <summary>
        /// Builds a new BitmapImage from the application resource on every read; if that fails, an
        /// empty BitmapImage is returned rather than null.
        /// </summary>
        public ImageSource StartUpImage
        {
            get
            {
                BitmapImage bitmapImage = new BitmapImage();
                try
                {
                    Uri relativeUri = new Uri("pack://application:,,,/Resources/miniVRWall.jpg", UriKind.RelativeOrAbsolute);
                    bitmapImage = new BitmapImage(relativeUri);
                }
                catch
                {
                }
                return bitmapImage;

            }
        }
        public object SnakeImageSource
        {
            get
            {
                if (SnakeImagePath?.Length > 0)
                    if (File.Exists(SnakeImagePath))
                    {
                        BitmapImage _bitmapImage = new BitmapImage();

                        try
                        {
                            _bitmapImage.BeginInit();
                            // OnLoad reads the whole file during EndInit and releases it, and
                            // IgnoreImageCache skips any cached copy, so each read reflects the
                            // file as it is now.
                            _bitmapImage.CacheOption = BitmapCacheOption.OnLoad;
                            _bitmapImage.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
                            _bitmapImage.UriSource = new Uri(_snakeImagePath, UriKind.RelativeOrAbsolute);
                            _bitmapImage.EndInit();
                        }
                        catch
                        {
                            // UnsetValue tells a WPF binding that there is no value.
                            return DependencyProperty.UnsetValue;
                        }
                        return _bitmapImage;
                    }
                return StartUpImage;
            }
        }
        public DelegateCommand<string> ClickOnButtonCommand
        {
            get { return _clickOnButtonCommand; }
        }
        public bool ButtonEnabled
        {
            get { return _buttonEnabled; }
            set
            {
                lock (_locker)
                {
                    _buttonEnabled = value;
                    // Makes the command query CanExecute again so the bound button's enabled state
                    // matches the flag; this is skipped while the command is still null.
                    if (_clickOnButtonCommand!=null)
                        _clickOnButtonCommand.RaiseCanExecuteChanged();

                    OnPropertyChanged(new PropertyChangedEventArgs("ButtonEnabled"));
                }
            }
        }

        private void ProcessCommandSequence(string buttonContent)
        {
            // The button is disabled first, and nothing in this method enables it again; only the
            // corner seeding in SnakePoints does.
            ButtonEnabled = false;
            // Plain string equality, so the match is case-sensitive against the current SButtonOK
            // text, which is OK by default.
            if (buttonContent == SButtonOK)
            {
                NewSnake.Clear();
                for (int i = 0; i < SnakePoints.Count; i++)
                {
                    // Casting truncates toward zero, so a point at (12.7, 40.2) is stored as (12,
                    // 40). SnakePoints is read on each pass, so its getter logic runs every
                    // iteration.
                    NewSnake.AddPoint((int)SnakePoints[i].X, (int)SnakePoints[i].Y);
                }
                // SignalAndWait blocks the calling thread until every participant has signalled;
                // with fewer than two participants the wait is skipped.
                if (SnakeBarrier.ParticipantCount > 1)
                    SnakeBarrier.SignalAndWait();
            }
        }

        private string _sButtonOK = "OK";
        public string SButtonOK
        {
            get { return _sButtonOK; }
            set
            {
                lock (_locker) { _sButtonOK = value; OnPropertyChanged(new PropertyChangedEventArgs("SButtonOK")); }
            }
        }
    }
}
