P1.nc
