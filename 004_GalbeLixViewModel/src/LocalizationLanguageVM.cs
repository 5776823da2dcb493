/*
 * Projects a stream of language states into bindable properties for the key, display name, flag
 * image and translation table. Each property subscribes to the same stream separately and keeps
 * its latest projection, and the flag name is resolved as an application resource under the Asset
 * folder.
 */
using System.Collections.Generic;

using ReactiveObject = ReactiveUI.ReactiveObject;

using Galvitia.State;

using System;
using Reactive.Bindings;
using System.Windows.Media.Imaging;
using System.Reactive.Linq;


namespace GalbeLix.ViewModel
{
    using Galvitia.Service.Helper;
    using Galvitia.Service.Interface;

    public class LocalizationLanguageVM : ReactiveObject
    {
        public ReactiveProperty<string> Key { get; }
        public ReactiveProperty<string> Name { get; }

        public ReactiveProperty<BitmapImage> Flag { get; }
        public ReactiveProperty<IDictionary<string, string>> Translations { get; }

        public LocalizationLanguageVM(IObservable<LocalizationLanguageState> localizedLanguageStream, IMainCommandHandler mainCommandHandler)
        {
            Key = localizedLanguageStream.Select(c => c.Key).ToReactiveProperty();
            Name = localizedLanguageStream.Select(c => c.Name).ToReactiveProperty();

            Flag = localizedLanguageStream.Select(c => GetImage(c.Flag)).ToReactiveProperty();
            Translations = localizedLanguageStream.Select(c => c.Translations).ToReactiveProperty();
        }

        private BitmapImage GetImage(string image)
        {
            // For example, a flag value of fr.png becomes the Asset/fr.png resource inside the
            // application package rather than a file on disk.
            return new BitmapImage(new Uri($@"pack://application:,,,/Asset/{image}"));
        }
    }
}
