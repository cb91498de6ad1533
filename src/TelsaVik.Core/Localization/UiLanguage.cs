/*
 * Lists the three interface languages the app can show: Ru, Kk and En.
 */
namespace TelsaVik.Core.Localization;

public enum UiLanguage { Ru, Kk, En }
