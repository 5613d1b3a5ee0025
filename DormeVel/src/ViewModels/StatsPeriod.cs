/*
 * Periods stats can cover: a week, a month, or all time.
 */
namespace DormeVel.ViewModels;

public enum StatsPeriod { Week, Month, All }
