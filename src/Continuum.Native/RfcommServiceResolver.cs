namespace Continuum.Native;
