@rem Stand-in for a firmware package: exits with the code given as its first argument (none: 0).
@if "%~1"=="" (exit 0) else exit %~1
