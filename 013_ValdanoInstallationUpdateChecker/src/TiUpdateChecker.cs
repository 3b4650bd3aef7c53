namespace Valdano.Installation.UpdateChecker
{
  using System.Collections.Generic;
  using Valdano.Installation.Interfaces.Services.Inventory;
  using Valdano.SemanticVersioning;

  /// <summary>
  /// Interface of the Update Checker.
  /// </summary>
  internal interface TiUpdateChecker
  {
    /// <summary>
    /// Retrieves the options.
    /// </summary>
    /// <param name="args">The application arguments.</param>
    /// <returns>The options to use in the Update Checker</returns>
    TcOptions GetOptions(string[] args);

    /// <summary>
    /// Collects the update sources from command line options, configuration files and so on.
    /// </summary>
    /// <param name="options">The options used for the Update Checker.</param>
    /// <returns>Update sources collected</returns>
    List<string> CollectUpdateSources(TcOptions options);

    /// <summary>
    /// Checks the sources for updates.
    /// </summary>
    /// <param name="sources">The sources.</param>
    bool CheckUpdateSources(IEnumerable<string> sources);

    /// <summary>
    /// Creates an installation plan from the update settings
    /// </summary>
    /// <returns>The installation plan</returns>
    IEnumerable<TcInventoryPlanItem> GetInstallationPlan();

    /// <summary>
    /// Will install / update the product.
    /// </summary>
    /// <returns>The resulting update state</returns>
    TeUpdateState DoUpdate();

    /// <summary>
    /// Gets the update state.
    /// </summary>
    /// <value>
    /// The update state.
    /// </value>
    TeUpdateState UpdateState { get; }

    /// <summary>
    /// Resumes the update.
    /// </summary>
    TeUpdateState ResumeUpdate();

    /// <summary>
    /// Gets the installed version
    /// </summary>
    /// <returns>The installed version.</returns>
    TcSemanticVersion GetInstalledVersion(TcInventoryItem item);
  }
}
