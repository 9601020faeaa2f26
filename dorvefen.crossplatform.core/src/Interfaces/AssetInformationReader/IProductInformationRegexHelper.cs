using System.Collections.Generic;
using dorvefen.crossplatform.core.AssetInformationReader.RegexModels;

namespace dorvefen.crossplatform.core.Interfaces.AssetInformationReader
{
    public interface IProductInformationRegexHelper : IService
    {
        /// <summary>
        /// Finds product information (brand, range, reference, serial number) in read texts.
        /// </summary>
        List<ProductInformationResult> Analyze(params string[] values);
    }

    public interface IRegexDatabaseInitializer
    {
        /// <summary>
        /// Puts the bundled regex database in place under databaseFolder.
        /// </summary>
        void InitializeDatabase(string databaseFolder, string databaseFileName);
    }
}
