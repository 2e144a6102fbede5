/*
 * Meets the screen service contract; the mirroring check does nothing here.
 */
using UIKit;
using ObroZa.Client.Core.Services.Contracts;

namespace ObroZa.Client.Maui.Services;

public class MauiScreenService : IScreenService
{
    public void CheckScreenMirroring()
    {
        
    }}
