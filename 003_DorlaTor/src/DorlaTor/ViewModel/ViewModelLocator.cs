using System.Windows;

using GalaSoft.MvvmLight.Ioc;
using GalaSoft.MvvmLight.Threading;
using CommonServiceLocator;

namespace DorlaTor.ViewModel {
    /// <summary>
    /// This class contains static references to all the view models in the
    /// application and provides an entry point for the bindings.
    /// <para>
    /// See http://www.galasoft.ch/mvvm
    /// </para>
    /// </summary>
    public class ViewModelLocator {
        private static ServiceLocatorProvider op;

        /// <summary>
        /// Initializes a new instance of the ViewModelLocator class.
        /// </summary>
        public ViewModelLocator() {
            // The provider delegate is created once and shared, so every locator instance in the
            // XAML sets the same provider.
            if (op == null)
                op = new ServiceLocatorProvider(GetServiceLocator);

            CommonServiceLocator.ServiceLocator.SetLocatorProvider(op);

            // SimpleIoc resolves this as a singleton, so Main always returns the same
            // MainViewModel.
            SimpleIoc.Default.Register<MainViewModel>();
        }

        /// <summary>
        /// Gets the Main property.
        /// </summary>
        public MainViewModel Main {
            get {
                return ServiceLocator.Current.GetInstance<MainViewModel>();
            }
        }

        /// <summary>
        /// Cleans up all the resources.
        /// </summary>
        public static void Cleanup() { }

        /// <summary>
        /// Provides the IoC container as the service locator.
        /// </summary>
        static IServiceLocator GetServiceLocator() {
            // Every ServiceLocator.Current call resolves from the SimpleIoc default container.
            return SimpleIoc.Default;
        }
    }
}
